/*
 * Carries an IP address and a version string as event data, exposing them through GetAddress and
 * Version. Its type initializer uses the same blocking public-key-token check as the other types.
 */
using System;
using System.Net;
using CyneRa.Definitions;
namespace PelleRio.Net.Roles
{
    sealed class WriterDispatcherRole : System.EventArgs
    {
        readonly System.Net.IPAddress m_Address;
        readonly System.String m_Version;
        internal System.Net.IPAddress GetAddress()
        {
            return m_Address;
        }

        internal System.String Version => m_Version;
        /// <summary>
        /// The first access to this type never finishes when the computed value differs from the
        /// expected string.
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
