using CyneRa.Identifiers;

namespace PelleRio.Net.Dictionaries
{
    /// <summary>
    /// Tells a listener the server that discovery found: its name and address.
    /// </summary>
    public delegate void StubValDic(object sender, Parameter e);
}
