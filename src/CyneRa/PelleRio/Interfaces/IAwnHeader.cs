using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CyneRa.PelleRio.Interfaces
{
    /// <summary>
    /// The header in front of every record: its id and the time it was made.
    /// </summary>
    public interface IAwnHeader
    {
        AwnDateTime Time { get; set; }

        bool LoadFromStream(Stream stream);

        void SaveToStream(Stream stream);

        Task<bool> LoadFromStreamAsync(Stream stream, CancellationToken cancellationToken);

        Task SaveToStreamAsync(Stream stream, CancellationToken cancellationToken);
    }
}
