/*
 * Codes a send record after its header: 2-byte reference, operation and data-type fields, an
 * 8-byte length, then that many raw data bytes, 44 bytes before the data. Operation lives directly
 * in its byte field. Reference, data type and length are derived from Reference.Id and Data only
 * when saving, and load rebuilds Reference and Data from the fields it read. A File send carries
 * no inline bytes, so load stops after the length field and save writes a length of 0.
 */
using System;
using System.IO;
using PelleRio.Net.Visitors;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// A send: reference, operation and data type, then a four-character length and that many
    /// bytes of data. A file's content is not inline (length 0): it follows as sequence chunks.
    /// </summary>
    public sealed class AwnSend : AwnObject
    {
        private readonly byte[] m_Reference;
        private readonly byte[] m_Operation;
        private readonly byte[] m_DataType;
        private readonly byte[] m_Length;

        public AwnSend()
        {
            Header = new AwnHeader(AwnHeaderId.SendId);
            // Created here so callers can set Reference.Id at once. Its byte field is filled only
            // on save.
            Reference = new AwnReference();
            m_Reference = new byte[CharFieldLength];
            m_Operation = new byte[CharFieldLength];
            m_DataType = new byte[CharFieldLength];
            m_Length = new byte[NumberFieldLength];
        }

        private AwnSend(AwnSend other)
        {
            Header = other.Header;
            // A new reference carrying only the Id. Data is shared with the clone, not copied.
            Reference = new AwnReference { Id = other.Reference.Id };
            // Data is shared with the clone, not copied.
            Data = other.Data;
            m_Reference = (byte[])other.m_Reference.Clone();
            m_Operation = (byte[])other.m_Operation.Clone();
            m_DataType = (byte[])other.m_DataType.Clone();
            m_Length = (byte[])other.m_Length.Clone();
        }

        public AwnReference Reference { get; set; }

        public AwnOperation Operation
        {
            get => (AwnOperation)DescriptorTemplateVisitor.ReadChar(m_Operation);
            set => DescriptorTemplateVisitor.WriteChar((char)value, m_Operation);
        }

        /// <summary>
        /// An AwnFile for a file, otherwise an AwnMemory of the bytes.
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// The data type, as the data is held.
        /// </summary>
        public AwnDataType GetDataType()
        {
            // Anything that is not an AwnFile counts as Memory, including null.
            return Data is AwnFile ? AwnDataType.File : AwnDataType.Memory;
        }

        public override object Clone()
        {
            return new AwnSend(this);
        }

        public override bool LoadFromStream(Stream stream, bool loadHeader)
        {
            if (loadHeader && !Header.LoadFromStream(stream))
                return false;
            if (!ReadField(stream, m_Reference) || !ReadField(stream, m_Operation) || !ReadField(stream, m_DataType) || !ReadField(stream, m_Length))
                return false;

            // Replaces the Reference object, so references held from before the load no longer
            // track this send.
            Reference = new AwnReference { Id = (AwnReferenceId)DescriptorTemplateVisitor.ReadChar(m_Reference) };

            // A File send returns here without reading data bytes, even when the length field is
            // not zero.
            if ((AwnDataType)DescriptorTemplateVisitor.ReadChar(m_DataType) == AwnDataType.File)
            {
                Data = new AwnFile();
                return true;
            }

            // Unlike AwnMessage, this length counts bytes: a length of 3 reads 3 bytes.
            var data = new byte[DescriptorTemplateVisitor.ReadInt(m_Length)];
            Data = new AwnMemory(new MemoryStream(data));
            // Data is set before the read, so a short read still leaves a zero-filled AwnMemory in
            // Data.
            return data.Length == 0 || ReadField(stream, data);
        }

        public override void SaveToStream(Stream stream, bool saveHeader)
        {
            // A File, null or any non-memory Data gives empty data, and so a length of 0.
            var data = (Data as AwnMemory)?.GetData() ?? Array.Empty<byte>();
            // All derived fields are filled before anything is written, so a length that does not
            // fit throws with nothing on the stream.
            DescriptorTemplateVisitor.WriteChar((char)Reference.Id, m_Reference);
            DescriptorTemplateVisitor.WriteChar((char)GetDataType(), m_DataType);
            DescriptorTemplateVisitor.WriteInt(data.Length, m_Length);

            if (saveHeader)
                Header.SaveToStream(stream);
            stream.Write(m_Reference, 0, m_Reference.Length);
            stream.Write(m_Operation, 0, m_Operation.Length);
            stream.Write(m_DataType, 0, m_DataType.Length);
            stream.Write(m_Length, 0, m_Length.Length);
            stream.Write(data, 0, data.Length);
        }

        public override string ToString()
        {
            return Header + " " + Reference.Id + " " + Operation + " " + GetDataType();
        }
    }
}
