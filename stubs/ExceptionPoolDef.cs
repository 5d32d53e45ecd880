// Stand-in for ExceptionPoolDef, the runtime helper that the writer, the queue and the action record
// share, which the first commit does not hold. Hidden strings come back empty (no decoder, no plain
// text), ManageTag is a real keyed transform (Base64 of HMAC-SHA256, key: UTF-8 of the second
// argument) and the spin methods that the signing gates loop on sleep a second, both as in
// ItemCollectionItem.
using System.Runtime.CompilerServices;
using PelleRio.Net.Items;

namespace CyneRa.Definitions
{
    internal static class ExceptionPoolDef
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string VisitTag(int index)
        {
            return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string ManageTag(string value, string key)
        {
            return ItemCollectionItem.RemoveCustomer(value, key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ce4DmfsmSrOT856tDgfrkMb()
        {
            ItemCollectionItem.Stall();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SignalTampering()
        {
            ItemCollectionItem.Stall();
        }
    }
}
