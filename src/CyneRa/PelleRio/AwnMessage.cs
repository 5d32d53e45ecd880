/*
 * Codes a text record after its header: an 8-byte length field giving the number of characters,
 * then two bytes per character. Load fills the length buffer and then reads exactly that many
 * character fields. Save computes both fields before it writes anything, so a coding failure
 * leaves the stream untouched.
 */
using System.IO;
using PelleRio.Net.Visitors;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// A text message: a four-character length, then that many characters.
    /// </summary>
    public sealed class AwnMessage : AwnObject
    {
        private readonly byte[] m_Length;

        public AwnMessage()
        {
            Header = new AwnHeader(AwnHeaderId.MessageId);
            Text = string.Empty;
            // Eight bytes hold four characters, so the length field holds up to four digits.
            m_Length = new byte[NumberFieldLength];
        }

        private AwnMessage(AwnMessage other)
        {
            // The clone shares this header object. Text is an immutable string, and only the
            // length buffer is copied.
            Header = other.Header;
            Text = other.Text;
            m_Length = (byte[])other.m_Length.Clone();
        }

        public string Text { get; set; }

        public override object Clone()
        {
            return new AwnMessage(this);
        }

        public override bool LoadFromStream(Stream stream, bool loadHeader)
        {
            if (loadHeader && !Header.LoadFromStream(stream))
                return false;
            if (!ReadField(stream, m_Length))
                return false;

            // Counts characters, not bytes: a length of 5 reads 10 bytes.
            var text = new byte[DescriptorTemplateVisitor.ReadInt(m_Length) * CharFieldLength];
            // Zero-length text reads nothing and loads as an empty string.
            if (text.Length > 0 && !ReadField(stream, text))
                return false;

            // The raw read keeps padding spaces, so the text comes back with exactly the
            // characters that were sent.
            Text = DescriptorTemplateVisitor.ReadRawString(text);
            return true;
        }

        public override void SaveToStream(Stream stream, bool saveHeader)
        {
            var text = new byte[Text.Length * CharFieldLength];
            // Fills the length field before the header is written. A count that does not fit four
            // digits throws here, before anything reaches the stream.
            DescriptorTemplateVisitor.WriteInt(Text.Length, m_Length);
            DescriptorTemplateVisitor.WriteString(Text, text);

            if (saveHeader)
                Header.SaveToStream(stream);
            stream.Write(m_Length, 0, m_Length.Length);
            stream.Write(text, 0, text.Length);
        }

        public override string ToString()
        {
            return Header + " " + Text;
        }
    }
}
