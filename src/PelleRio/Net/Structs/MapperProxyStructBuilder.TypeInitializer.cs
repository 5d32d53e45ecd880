/*
 * Runs once before the type is first used. It encodes the assembly's public key token as Base64,
 * passes it with a fixed argument to FilterToken.DisableToken and compares the result with a fixed
 * string; any mismatch enters an endless halt loop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using CyneRa.Authentication;

namespace PelleRio.Net.Structs
{
    internal sealed partial class MapperProxyStructBuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static MapperProxyStructBuilder()
        {
            string _def = Convert.ToBase64String(typeof(MapperProxyStructBuilder).Assembly.GetName().GetPublicKeyToken());
            string _dch = FilterToken.DisableToken(_def, "KB");
            if (_dch != "+5iAq9BgdBS5OkfQq3TXDLvdZgediE8kYucyFbfs1b4=")
            {
                // The loop has no exit condition, so control leaves it only if HaltExecution does
                // not return.
                while (true)
                {
                    FilterToken.HaltExecution();
                }
            }
        }
    }
}
