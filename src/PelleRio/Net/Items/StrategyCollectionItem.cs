/*
 * Holds one chunk of a byte payload, at most 4006 bytes, together with a one-character
 * continuation flag and a fixed-size length field. ReadData cuts the next chunk from a source
 * stream and sets the flag and length to match it. SaveToStream writes flag, length and data,
 * optionally after the Header, and LoadFromStream reads them back in that same order, checking the
 * length before it fills the data buffer. Clone gives a new item with its own copies of the three
 * buffers. Defining TRACE keeps the Trace calls in the error handlers.
 */
#define TRACE

using System;
using System.IO;
using System.Diagnostics;
using CyneRa.PelleRio.Exceptions;
using CyneRa.PelleRio;
using PelleRio.Net.Visitors;

namespace PelleRio.Net.Items
{
    internal sealed partial class StrategyCollectionItem : AwnObject
    {
        /// <summary>
        /// Each member's value is the character stored in m_MoreFollows; ReadData sets Yes for a
        /// full-size chunk and No for a shorter one.
        /// </summary>
        internal enum DtcIsolationLevel
        {
            Yes = 'N', No = 'E'
        }

        /// <summary>
        /// Bounds the chunk size in ReadData, the Data setter and the length check in
        /// LoadFromStream.
        /// </summary>
        private const int MaxDataLength = 4006;
        /// <summary>
        /// These buffers are written to and read from the stream as they are, so their sizes set
        /// the layout of the item.
        /// </summary>
        private readonly byte[] m_Length;
        private readonly byte[] m_MoreFollows;
        private byte[] m_Data;

        public StrategyCollectionItem()
        {
            m_Length = new byte[NumberFieldLength];
            m_MoreFollows = new byte[CharFieldLength];
            m_Data = Array.Empty<byte>();
        }

        private StrategyCollectionItem(StrategyCollectionItem other)
        {
            Header = other.Header;
            m_Length = (byte[])other.m_Length.Clone();
            m_MoreFollows = (byte[])other.m_MoreFollows.Clone();
            m_Data = (byte[])other.m_Data.Clone();
        }
        /// <summary>
        /// Copies at most MaxDataLength bytes, so a 5000-byte value keeps only its first 4006.
        /// </summary>
        private byte[] Data { get { return m_Data; } set { m_Data = new byte[value.Length > MaxDataLength ? MaxDataLength : value.Length]; Array.Copy(value, m_Data, m_Data.Length); } }

        public void SetLength(int length)
        {
            // A length that cannot be formatted is only traced, so the caller gets no exception.
            try { DescriptorTemplateVisitor.WriteInt(length, m_Length); }
            catch (AwnIllegalNumberException ex)
            {
                Trace.WriteLine(ItemCollectionItem.ComputeCustomer(0) + ex.Message);
                Trace.Write(ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns -1 when the stored length cannot be parsed, so LoadFromStream rejects the item
        /// instead of taking it for an empty chunk.
        /// </summary>
        public int GetLength()
        {
            try { return DescriptorTemplateVisitor.ReadInt(m_Length); }
            catch (Exception ex) when (ex is AwnIllegalNumberException || ex is FormatException || ex is OverflowException)
            {
                Trace.WriteLine(ItemCollectionItem.ComputeCustomer(70) + ex.Message);
                Trace.Write(ex.StackTrace);
                return -1;
            }
        }

        public void SetMoreFollows(DtcIsolationLevel value) { DescriptorTemplateVisitor.WriteChar((char)value, m_MoreFollows); }
        public DtcIsolationLevel GetMoreFollows() { return (DtcIsolationLevel)DescriptorTemplateVisitor.ReadChar(m_MoreFollows); }

        public override object Clone()
        {
            return new StrategyCollectionItem(this);
        }

        /// <summary>
        /// Takes at most 4006 bytes from the current position. With 10000 bytes left it reads 4006
        /// and flags Yes; with 100 left it reads 100 and flags No. At end of stream it stores an
        /// empty chunk flagged No. The payload, flag and length are set only after the read succeeds.
        /// </summary>
        public bool ReadData(Stream stream)
        {
            // Uses Length and Position, so the stream must support seeking.
            long remaining = stream.Length - stream.Position;
            int read;

            read = (int)(remaining >= MaxDataLength ? MaxDataLength : remaining);

            byte[] data = new byte[read];

            // One Read call must return the whole count; otherwise the method returns false and
            // the item is left unchanged.
            if (read > 0 && stream.Read(data, 0, read) != read)
            {
                return false;
            }
            m_Data = data;
            // With exactly 4006 bytes left, the chunk is flagged Yes although nothing follows; the
            // next call then reads 0 bytes and stores an empty chunk flagged No.
            SetMoreFollows(read == MaxDataLength ? DtcIsolationLevel.Yes : DtcIsolationLevel.No);
            SetLength(read);
            return true;
        }

        public override bool LoadFromStream(Stream stream, bool header)
        {
            int received;

            if (header)
            {
                if (!Header.LoadFromStream(stream))
                    return false;
            }
            // Flag first, then length, then data, which is the order SaveToStream writes.
            if (stream.Read(m_MoreFollows, 0, m_MoreFollows.Length) != m_MoreFollows.Length)
                return false;
            if (stream.Read(m_Length, 0, m_Length.Length) != m_Length.Length)
                return false;

            int length = GetLength();
            // Rejecting values outside 0 to 4006 keeps the allocation below bounded and also
            // rejects the -1 that GetLength returns on a parse failure.
            if (length < 0 || length > MaxDataLength)
                return false;

            // An existing buffer is reused only if it already has the right size.
            if (m_Data == null)
            {
                m_Data = new byte[GetLength()];
            }
            else if (m_Data.Length != GetLength())
            {
                m_Data = new byte[GetLength()];
            }
            if (m_Data.Length == 0)
                return true;
            // Read may return fewer bytes than asked, so the loop keeps reading until the buffer
            // is full; a zero-byte read means the stream ended early, and the method returns false
            // with m_Data partly filled.
            if ((received = stream.Read(m_Data, 0, m_Data.Length)) != GetLength())
            {
                while (received != GetLength())
                {
                    int read = stream.Read(m_Data, received, GetLength() - received);
                    if (read != 0)
                    {
                        received += read;
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        public void WriteData(Stream stream)
        {
            stream.Write(m_Data, 0, m_Data.Length);
        }

        public override void SaveToStream(Stream stream, bool header)
        {
            if (header)
            {
                Header.SaveToStream(stream);
            }
            // The order of these writes must match the reads in LoadFromStream.
            stream.Write(m_MoreFollows, 0, m_MoreFollows.Length);
            stream.Write(m_Length, 0, m_Length.Length);
            stream.Write(m_Data, 0, m_Data.Length);
        }

        public override string ToString()
        {
            string ret = Header.ToString();

            // Appends one of two texts depending on the flag, then the stored length.
            ret += GetMoreFollows() == DtcIsolationLevel.Yes ? ItemCollectionItem.ComputeCustomer(140) : ItemCollectionItem.ComputeCustomer(162);

            ret += ItemCollectionItem.ComputeCustomer(182) + GetLength().ToString();

            return ret;
        }

        #region Type initializer

        static StrategyCollectionItem()
        {
            // Compares a value computed from the assembly's public key token with a fixed string;
            // on a mismatch the initializer never returns, so the type cannot be used.
            if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof(StrategyCollectionItem).Assembly.GetName().GetPublicKeyToken()), "hB") != "OXiP/RxYDYCX51tjmnk0mCsPy4frrgI0u/Iaz18BbYQ=")
            {
                for (; ; ) ItemCollectionItem.Stall();
            }
        }

        #endregion
    }
}
