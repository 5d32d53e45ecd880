using System;
using System.Net;
using CyneRa.Definitions;
namespace PelleRio.Net.Roles
{
    /// <summary>
    /// Event payload carrying an address and a string; both are set once and then only read.
    /// </summary>
    sealed class WriterDispatcherRole : System.EventArgs
    {
        readonly System.Net.IPAddress _Interceptor;
        readonly System.String _Ref;
        internal System.Net.IPAddress ViewInstance()
        {
            return _Interceptor;
        }

        internal System.String Version => _Ref;
        /// <summary>
        /// Runs before first use of the type. If the signing-token check does not match, it never
        /// returns, so the type never becomes usable.
        /// </summary>
        static WriterDispatcherRole()
        {
            if (ExceptionPoolDef.ManageTag(Convert.ToBase64String((typeof(WriterDispatcherRole)).Assembly.GetName().GetPublicKeyToken()), "oF") != "0JuhxhIkEWiUHr9NBHQ3YLI1bgjIXWgTcTUYQUh4yDA=")
            {
                while (true)
                {
                    ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        internal static bool ValidateInitializer()
        {
            return true;
        }

        internal static bool InsertInitializer()
        {
            return false;
        }
    }
}
