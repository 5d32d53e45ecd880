/*
 * Codes the ready notice after its header: a 32-byte token, a 2-byte repeat code and a 28-byte
 * time, 92 bytes in all with the header. Fields are held as raw bytes. Repeat decodes its byte in
 * place, and RepeatSince converts through AwnDateTime each time it is read or set. Load reads
 * straight into the existing buffers, in the same order that save writes them.
 */
using System;
using System.IO;
using PelleRio.Net.Visitors;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// The ready notice that asks the sender for the next chunk: the token, then Repeat and
    /// RepeatSince.
    /// </summary>
    public sealed class AwnReady : AwnObject
    {
        private readonly byte[] m_Token;
        private readonly byte[] m_Repeat;
        /// <summary>
        /// Not readonly, because the RepeatSince setter swaps in a new array.
        /// </summary>
        private byte[] m_RepeatSince;

        public AwnReady(string token)
        {
            Header = new AwnHeader(AwnHeaderId.ReadyId);
            m_Token = new byte[NameFieldLength];
            m_Repeat = new byte[CharFieldLength];
            // Starts blank, so RepeatSince reads DateTime.MinValue until a value is set or loaded.
            m_RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed).GetData();
            // A null token is written as empty text. The field holds sixteen characters, and
            // longer text is cut to them.
            DescriptorTemplateVisitor.WriteString(token ?? string.Empty, m_Token);
        }

        private AwnReady(AwnReady other)
        {
            // The header object is shared with the clone. The field buffers are copied.
            Header = other.Header;
            m_Token = (byte[])other.m_Token.Clone();
            m_Repeat = (byte[])other.m_Repeat.Clone();
            m_RepeatSince = (byte[])other.m_RepeatSince.Clone();
        }

        public AwnRepeat Repeat
        {
            get => (AwnRepeat)DescriptorTemplateVisitor.ReadChar(m_Repeat);
            set => DescriptorTemplateVisitor.WriteChar((char)value, m_Repeat);
        }

        public DateTime RepeatSince
        {
            get => new AwnDateTime(m_RepeatSince).Time;
            // Replaces the whole array with a freshly coded 28-byte field.
            set => m_RepeatSince = new AwnDateTime(value).GetData();
        }

        public override object Clone()
        {
            return new AwnReady(this);
        }

        public override bool LoadFromStream(Stream stream, bool loadHeader)
        {
            if (loadHeader && !Header.LoadFromStream(stream))
                return false;

            // Short-circuits on the first short read, leaving the later fields as they were.
            return ReadField(stream, m_Token) && ReadField(stream, m_Repeat) && ReadField(stream, m_RepeatSince);
        }

        public override void SaveToStream(Stream stream, bool saveHeader)
        {
            if (saveHeader)
                Header.SaveToStream(stream);
            stream.Write(m_Token, 0, m_Token.Length);
            stream.Write(m_Repeat, 0, m_Repeat.Length);
            stream.Write(m_RepeatSince, 0, m_RepeatSince.Length);
        }

        public override string ToString()
        {
            // ReadString trims the padding from the token.
            return Header + " " + DescriptorTemplateVisitor.ReadString(m_Token);
        }
    }
}
