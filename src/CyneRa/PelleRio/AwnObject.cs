/*
 * Base of every record. Each record reads and writes its header and then its own fields in one
 * fixed order, into fixed-width byte fields sized by these constants. Subclasses keep their fields
 * as byte arrays and decode them on access. The async overloads only move the synchronous load or
 * save onto the thread pool.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyneRa.PelleRio.Interfaces;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// A record of the protocol: its header and fixed-width UTF-16 fields, read and written in one
    /// fixed order.
    /// </summary>
    public abstract class AwnObject : IAwnObject, ICloneable
    {
        #region Field widths in bytes

        /// <summary>
        /// Two bytes per character, so the widths are 1, 4, 14, 16 and 128 characters.
        /// </summary>
        internal const int CharFieldLength = 2;
        internal const int NumberFieldLength = 8;
        internal const int DateTimeFieldLength = 28;
        internal const int NameFieldLength = 32;
        internal const int TextFieldLength = 256;

        #endregion

        public IAwnHeader Header { get; set; }

        public abstract object Clone();

        public abstract bool LoadFromStream(Stream stream, bool loadHeader);

        public abstract void SaveToStream(Stream stream, bool saveHeader);

        public virtual Task<bool> LoadFromStreamAsync(Stream stream, bool loadHeader)
        {
            return LoadFromStreamAsync(stream, loadHeader, CancellationToken.None);
        }

        public virtual Task<bool> LoadFromStreamAsync(Stream stream, bool loadHeader, CancellationToken cancellationToken)
        {
            // The token is passed to Task.Run, so cancelling only prevents a load that has not
            // started.
            return Task.Run(() => LoadFromStream(stream, loadHeader), cancellationToken);
        }

        public virtual Task SaveToStreamAsync(Stream stream, bool saveHeader)
        {
            return SaveToStreamAsync(stream, saveHeader, CancellationToken.None);
        }

        public virtual Task SaveToStreamAsync(Stream stream, bool saveHeader, CancellationToken cancellationToken)
        {
            return Task.Run(() => SaveToStream(stream, saveHeader), cancellationToken);
        }

        /// <summary>
        /// One read fills the field, or the record counts as not loaded.
        /// </summary>
        internal static bool ReadField(Stream stream, byte[] field)
        {
            // A single Read with no retry. A stream that returns fewer bytes than asked, such as a
            // socket with part of a record still in transit, makes the field count as failed.
            return stream.Read(field, 0, field.Length) == field.Length;
        }
    }
}
