/*
 * Internal class whose members all have empty bodies. Each is marked NoInlining, so every call
 * stays a real call and shows as its own frame.
 */
using System;

namespace PelleRio.Net.Resolver
{
    internal class BroadcasterToken
    {
        #region Fields
        /// <summary>
        /// Starts false.
        /// </summary>
        private static Boolean _InvocationToken = false;
        #endregion
        #region Methods

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ResetToken()
        {

        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void WriteToken(String e)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public BroadcasterToken()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static BroadcasterToken()
        {
        }
        #endregion
    }
}
