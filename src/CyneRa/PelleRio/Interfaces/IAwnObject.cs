using System.IO;

namespace CyneRa.PelleRio.Interfaces
{
    /// <summary>
    /// An object that is written to the connection: a header and its record.
    /// </summary>
    public interface IAwnObject
    {
        void SaveToStream(Stream stream, bool saveHeader);
    }
}
