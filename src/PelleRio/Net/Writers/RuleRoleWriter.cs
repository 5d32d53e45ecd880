/*
 * Event data carrying an IP address and a version string, read through GetAddress and the Version
 * property; both fields are read-only once set. Its static constructor runs the same identity
 * check as the other types, blocking type initialization forever on a mismatch.
 */
using System.Net;
using CyneRa.Collections;

namespace PelleRio.Net.Writers;

internal sealed class RuleRoleWriter : EventArgs
{
    private readonly IPAddress m_Address;
    private readonly string m_Version;

    internal IPAddress GetAddress()
    {
        return m_Address;
    }

    internal string Version
    {
        get
        {
            return m_Version;
        }
    }

    static RuleRoleWriter()
    {
        var pubKey = Convert.ToBase64String(typeof(RuleRoleWriter).Assembly.GetName().GetPublicKeyToken());
        if (RegExceptionCollection.PatchModel(pubKey, "iF") != "1io6Ig/R9yshcsQmYF3fCYuuuxGa/uW6yJmOuPulNnk=")
        {
            while (true)
            {
                RegExceptionCollection.HaltTampered();
            }
        }
    }

    internal static bool FlushClient()
    {
        return true;
    }

    internal static bool VisitClient()
    {
        return false;
    }
}
