// Stand-in for ItemCollectionItem, the runtime helper of the main version, which the first commit
// does not hold. Hidden strings come back empty (no decoder, no plain text), RemoveCustomer is a
// real keyed transform (Base64 of HMAC-SHA256, key: UTF-8 of the second argument) and the spin
// methods that the signing gates loop on sleep a second.
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PelleRio.Net.Items
{
    internal static class ItemCollectionItem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string ComputeCustomer(int index)
        {
            return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string RemoveCustomer(string value, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ce4DmfsmSrOT856tDgfrkMb()
        {
            Thread.Sleep(1000);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void HaltExecution()
        {
            Thread.Sleep(1000);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Stall()
        {
            Thread.Sleep(1000);
        }
    }
}
