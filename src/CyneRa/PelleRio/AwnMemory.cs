using System.IO;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// The data of a send held in memory; its bytes stay readable after the stream is closed.
    /// </summary>
    public sealed class AwnMemory
    {
        private readonly MemoryStream m_Stream;

        public AwnMemory(MemoryStream stream)
        {
            m_Stream = stream;
        }

        public byte[] GetData()
        {
            return m_Stream.ToArray();
        }
    }
}
