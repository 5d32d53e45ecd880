/*
 * Holds one time as a fixed byte field of DateTimeFieldLength bytes, the fourteen pattern
 * characters at two bytes each (14 × 2 = 28), coded through DescriptorTemplateVisitor. It is built
 * from a DateTime, from a raw field read off a stream, or blank. Time parses the text back, and
 * GetData hands out a copy, so a caller can write or keep it without sharing this buffer.
 */
using System;
using System.Globalization;
using PelleRio.Net.Visitors;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// A time in its fixed field: fourteen characters yyyyMMddHHmmss, or blanks when not used.
    /// </summary>
    public sealed class AwnDateTime
    {
        private const string Format = "yyyyMMddHHmmss";
        private readonly byte[] m_Data = new byte[AwnObject.DateTimeFieldLength];

        /// <summary>
        /// The type argument is not read: every call gives an all-blank field.
        /// </summary>
        public AwnDateTime(AwnDateTimeType type)
        {
            DescriptorTemplateVisitor.WriteBlank(m_Data);
        }

        public AwnDateTime(DateTime time)
        {
            DescriptorTemplateVisitor.WriteString(time.ToString(Format, CultureInfo.InvariantCulture), m_Data);
        }

        public AwnDateTime(byte[] data)
        {
            // Copies at most the field's 28 bytes; a longer array is cut to them.
            Array.Copy(data, m_Data, Math.Min(data.Length, m_Data.Length));
        }

        /// <summary>
        /// DateTime.MinValue when the field is blank.
        /// </summary>
        public DateTime Time
        {
            get
            {
                var text = DescriptorTemplateVisitor.ReadString(m_Data).Trim();
                // Trimming turns a blank field into empty text, which gives MinValue. Any other
                // text must match the pattern exactly, or ParseExact throws FormatException.
                return text.Length == 0 ? DateTime.MinValue : DateTime.ParseExact(text, Format, CultureInfo.InvariantCulture);
            }
        }

        public byte[] GetData()
        {
            // A copy, so writes by the caller never change this value.
            return (byte[])m_Data.Clone();
        }

        public override string ToString()
        {
            return DescriptorTemplateVisitor.ReadString(m_Data);
        }

        public static implicit operator DateTime(AwnDateTime value)
        {
            return value.Time;
        }
    }
}
