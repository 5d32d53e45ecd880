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
        internal enum DtcIsolationLevel
        {
            Yes = 'N', No = 'E'
        }

        /// <summary>
        /// Upper bound on payload size. The Data setter truncates to it, and LoadFromStream rejects
        /// stored lengths above it.
        /// </summary>
        private const int m_Mapping = 4006;
        private readonly byte[] _Page;
        private readonly byte[] _Customer;
        private byte[] m_Heap;

        public StrategyCollectionItem()
        {
            _Page = new byte[NumberFieldLength];
            _Customer = new byte[CharFieldLength];
            m_Heap = Array.Empty<byte>();
        }

        private StrategyCollectionItem(StrategyCollectionItem other)
        {
            Header = other.Header;
            _Page = (byte[])other._Page.Clone();
            _Customer = (byte[])other._Customer.Clone();
            m_Heap = (byte[])other.m_Heap.Clone();
        }
        /// <summary>
        /// Copies at most m_Mapping bytes, so a 5000-byte value keeps only its first 4006.
        /// </summary>
        private byte[] Data { get { return m_Heap; } set { m_Heap = new byte[value.Length > m_Mapping ? m_Mapping : value.Length]; Array.Copy(value, m_Heap, m_Heap.Length); } }

        public void PushMapping(int mapping)
        {
            try { DescriptorTemplateVisitor.WriteInt(mapping, _Page); }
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
        public int MapMapping()
        {
            try { return DescriptorTemplateVisitor.ReadInt(_Page); }
            catch (Exception ex) when (ex is AwnIllegalNumberException || ex is FormatException || ex is OverflowException)
            {
                Trace.WriteLine(ItemCollectionItem.ComputeCustomer(70) + ex.Message);
                Trace.Write(ex.StackTrace);
                return -1;
            }
        }

        public void CustomizeMapping(DtcIsolationLevel ans) { DescriptorTemplateVisitor.WriteChar((char)ans, _Customer); }
        public DtcIsolationLevel AssetMapping() { return (DtcIsolationLevel)DescriptorTemplateVisitor.ReadChar(_Customer); }

        public override object Clone()
        {
            return new StrategyCollectionItem(this);
        }

        /// <summary>
        /// Takes at most 4006 bytes from the current position. With 10000 bytes left it reads 4006
        /// and flags Yes; with 100 left it reads 100 and flags No. At end of stream it stores an
        /// empty chunk flagged No. The payload, flag and length are set only after the read succeeds.
        /// </summary>
        public bool DefineMapping(Stream stream)
        {
            long remaining = stream.Length - stream.Position;
            int read;

            read = (int)(remaining >= m_Mapping ? m_Mapping : remaining);

            byte[] heap = new byte[read];

            if (read > 0 && stream.Read(heap, 0, read) != read)
            {
                return false;
            }
            m_Heap = heap;
            CustomizeMapping(read == m_Mapping ? DtcIsolationLevel.Yes : DtcIsolationLevel.No);
            PushMapping(read);
            return true;
        }

        public override bool LoadFromStream(Stream stream, bool header)
        {
            int split;

            if (header)
            {
                if (!Header.LoadFromStream(stream))
                    return false;
            }
            // The field order (flag, length, payload) must match SaveToStream.
            if (stream.Read(_Customer, 0, _Customer.Length) != _Customer.Length)
                return false;
            if (stream.Read(_Page, 0, _Page.Length) != _Page.Length)
                return false;

            int length = MapMapping();
            // Rejects the item before allocating when the stored length is outside 0..4006.
            if (length < 0 || length > m_Mapping)
                return false;

            // The existing buffer is reused only when its size already matches the stored length.
            if (m_Heap == null)
            {
                m_Heap = new byte[MapMapping()];
            }
            else if (m_Heap.Length != MapMapping())
            {
                m_Heap = new byte[MapMapping()];
            }
            if (m_Heap.Length == 0)
                return true;
            // Stream.Read may return fewer bytes than asked, so keep reading until the buffer is
            // full. A read of 0 means the stream ended early, and the load fails.
            if ((split = stream.Read(m_Heap, 0, m_Heap.Length)) != MapMapping())
            {
                while (split != MapMapping())
                {
                    int read = stream.Read(m_Heap, split, MapMapping() - split);
                    if (read != 0)
                    {
                        split += read;
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes only the payload, without header, flag or length.
        /// </summary>
        public void ConnectMapping(Stream stream)
        {
            stream.Write(m_Heap, 0, m_Heap.Length);
        }

        public override void SaveToStream(Stream stream, bool header)
        {
            if (header)
            {
                Header.SaveToStream(stream);
            }
            stream.Write(_Customer, 0, _Customer.Length);
            stream.Write(_Page, 0, _Page.Length);
            stream.Write(m_Heap, 0, m_Heap.Length);
        }

        public override string ToString()
        {
            string ret = Header.ToString();

            ret += AssetMapping() == DtcIsolationLevel.Yes ? ItemCollectionItem.ComputeCustomer(140) : ItemCollectionItem.ComputeCustomer(162);

            ret += ItemCollectionItem.ComputeCustomer(182) + MapMapping().ToString();

            return ret;
        }

        #region S

        static StrategyCollectionItem()
        {
            if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof(StrategyCollectionItem).Assembly.GetName().GetPublicKeyToken()), "hB") != "OXiP/RxYDYCX51tjmnk0mCsPy4frrgI0u/Iaz18BbYQ=")
            {
                for (; ; ) ItemCollectionItem.Stall();
            }
        }

        #endregion
    }
}
