/*
 * Event data that carries a read-only IP address and version string, exposed through GetAddress
 * and Version. Both fields are readonly, so each instance's values stay fixed. Its type
 * initializer makes the same public-key-token comparison as the other types and never returns on a
 * mismatch.
 */
using System;
using System.Security.Cryptography;
using System.Net;

namespace CyneRa.Mocks
{
    internal sealed class MapCandidateMock : EventArgs
    {

        private readonly IPAddress m_Address;

		private readonly string m_Version;
        
        static MapCandidateMock()
        {
            if (Authentication.FilterToken.DisableToken(Convert.ToBase64String(typeof(CyneRa.Mocks.MapCandidateMock).Assembly.GetName().GetPublicKeyToken()), "XD") != "l+VpASV3CoX5xkicoeY47lTBT01sJm8ELM67DLVHRDU=")
            {
                while (true)
                {
                    Authentication.FilterToken.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        internal IPAddress GetAddress()
        {
            return m_Address;
        }
        
        internal String Version
        {
            get
            {
                return m_Version;
            }
        }

        internal static bool ExcludeStrategy()
        {
            return true;
        }

        internal static bool LogoutStrategy()
        {
            return false;
        }
    }
}
