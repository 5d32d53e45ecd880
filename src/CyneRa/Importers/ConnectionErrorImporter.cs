/*
 * Carries the result of a passed license check as read-only values: a customer name, two flags and
 * two integers, exposed through properties and accessor methods. CollectionAccountRecord.SetError
 * builds it from the loaded license, and loading the type first runs an assembly identity check.
 */
using CyneRa.Collections;

namespace CyneRa.Importers;

internal class ConnectionErrorImporter
{
    private readonly string _Broadcaster;
    private readonly int _Invocation;
    private readonly bool helper;
    private readonly bool _Getter;
    private readonly int merchant;

    internal string Customer
    {
        get
        {
            return _Broadcaster;
        }
    }

    internal int MapDefinition()
    {
        return _Invocation;
    }

    internal bool ConnectDefinition()
    {
        return helper;
    }

    internal bool RevertDefinition()
    {
        return _Getter;
    }

    internal int Version
    {
        get
        {
            return merchant;
        }
    }

    /// <summary>
    /// If the transformed public key token differs from the expected text, type initialization
    /// never returns.
    /// </summary>
    static ConnectionErrorImporter()
    {
        var pubKey = Convert.ToBase64String(typeof(ConnectionErrorImporter).Assembly.GetName().GetPublicKeyToken());
        if (RegExceptionCollection.PatchModel(pubKey, "HH") != "765dNqyaVtUXXWTzom2zDSryhWTr0n9LStsjt/z+K0A=")
        {
            while (true)
            {
                RegExceptionCollection.HaltTampered();
            }
        }
    }

    internal static bool InsertClient()
    {
        return true;
    }

    internal static bool UpdateClient()
    {
        return false;
    }
}
