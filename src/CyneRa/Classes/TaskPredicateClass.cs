/*
 * Declares an internal class whose static Initialize method and public constructor both have empty
 * bodies, so creating an instance or calling Initialize changes no state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Net.Sockets;

namespace CyneRa.Classes
{
    #region Type@Interface-Class
    internal class TaskPredicateClass
    {
        static private bool contextTag;

        #region Method
        /// <summary>
        /// NoInlining keeps every call to this empty method as a real call that the JIT cannot fold
        /// away.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
        }
        #endregion

        #region Constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TaskPredicateClass()
        { }
        #endregion
    }
    #endregion
}
