/*
 * Reads and writes the 30 bytes in front of every record: a 2-byte id field, then a 28-byte time
 * field. Loading fills the id in place and rebuilds Time from the time bytes. Saving writes the id
 * bytes and then whatever Time holds now. m_Time serves only as the load buffer and is never
 * written out. The async forms run the same synchronous code on the thread pool.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyneRa.PelleRio.Interfaces;
using PelleRio.Net.Visitors;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// Header in front of every record: the id character, then the time.
    /// </summary>
    public sealed class AwnHeader : IAwnHeader
    {
        private readonly byte[] m_Id = new byte[AwnObject.CharFieldLength];
        private readonly byte[] m_Time = new byte[AwnObject.DateTimeFieldLength];

        /// <summary>
        /// An empty header, to be loaded from a stream.
        /// </summary>
        public AwnHeader()
        {
            // The time stays blank until a load replaces it.
            Time = new AwnDateTime(AwnDateTimeType.NotUsed);
        }

        public AwnHeader(AwnHeaderId id)
        {
            Id = id;
            // Stamped with the local time at construction, not at save time.
            Time = new AwnDateTime(DateTime.Now);
        }

        public AwnHeaderId Id
        {
            get => (AwnHeaderId)DescriptorTemplateVisitor.ReadChar(m_Id);
            set => DescriptorTemplateVisitor.WriteChar((char)value, m_Id);
        }

        public AwnDateTime Time { get; set; }

        public bool LoadFromStream(Stream stream)
        {
            // Short-circuits: when the id read falls short, the time is not read at all.
            if (!AwnObject.ReadField(stream, m_Id) || !AwnObject.ReadField(stream, m_Time))
                return false;

            // AwnDateTime copies m_Time, so a later load into the buffer does not change this
            // Time.
            Time = new AwnDateTime(m_Time);
            return true;
        }

        public void SaveToStream(Stream stream)
        {
            // Takes the bytes from Time, not from m_Time, so a Time set after a load is what gets
            // written.
            var time = Time.GetData();
            stream.Write(m_Id, 0, m_Id.Length);
            stream.Write(time, 0, time.Length);
        }

        public Task<bool> LoadFromStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            // The token only stops a run that has not started yet; once running, the load
            // completes.
            return Task.Run(() => LoadFromStream(stream), cancellationToken);
        }

        public Task SaveToStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            return Task.Run(() => SaveToStream(stream), cancellationToken);
        }

        public override string ToString()
        {
            return Id + " " + Time;
        }
    }
}
