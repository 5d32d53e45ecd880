/*
 * Pins the field coding of DescriptorTemplateVisitor and AwnDateTime on bare byte arrays: round
 * trips, blank and out-of-range numbers, text cut to its field, flags, doubles, and blank times.
 * Array sizes are in bytes at two per character.
 */
using System;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using PelleRio.Net.Visitors;
using Xunit;

namespace CyneRa.Tests
{
    public class FieldCodingTests
    {
        [Fact]
        public void NumberCharAndTextRoundTripThroughTheirFields()
        {
            var number = new byte[8];
            var flag = new byte[2];
            // Twelve bytes hold six characters. The three letters are padded with three spaces,
            // which ReadString trims and ReadRawString keeps.
            var text = new byte[12];

            DescriptorTemplateVisitor.WriteInt(42, number);
            DescriptorTemplateVisitor.WriteChar('E', flag);
            DescriptorTemplateVisitor.WriteString("AWN", text);

            Assert.Equal(42, DescriptorTemplateVisitor.ReadInt(number));
            Assert.Equal('E', DescriptorTemplateVisitor.ReadChar(flag));
            Assert.Equal("AWN", DescriptorTemplateVisitor.ReadString(text));
            Assert.Equal("AWN   ", DescriptorTemplateVisitor.ReadRawString(text));
        }

        [Fact]
        public void BlankAndOutOfRangeNumbersFollowTheFieldRules()
        {
            var number = new byte[8];
            DescriptorTemplateVisitor.WriteBlank(number);

            Assert.Equal(0, DescriptorTemplateVisitor.ReadInt(number));
            // With the second argument true, the same blank field reads as -4 instead of 0.
            Assert.Equal(-4, DescriptorTemplateVisitor.ReadInt(number, true));
            // 10000 needs five digits, and an 8-byte field holds four.
            Assert.Throws<AwnIllegalNumberException>(() => DescriptorTemplateVisitor.WriteInt(10000, number));

            // The minus sign fits the field, but reading it back is refused.
            DescriptorTemplateVisitor.WriteString("-3", number);
            Assert.Throws<AwnIllegalNumberException>(() => DescriptorTemplateVisitor.ReadInt(number));
        }

        [Fact]
        public void TextIsCutToItsFieldAndFlagsAndDoublesReadAsTheCodeRules()
        {
            var text = new byte[8];
            DescriptorTemplateVisitor.WriteString("NETMAN-1", text);
            // Eight bytes hold four characters, so only the first four are kept.
            Assert.Equal("NETM", DescriptorTemplateVisitor.ReadString(text));

            var flag = new byte[2];
            DescriptorTemplateVisitor.WriteBool(true, flag);
            Assert.True(DescriptorTemplateVisitor.ReadBool(flag));
            DescriptorTemplateVisitor.WriteBool(false, flag);
            Assert.False(DescriptorTemplateVisitor.ReadBool(flag));

            var number = new byte[16];
            DescriptorTemplateVisitor.WriteString("2.5", number);
            Assert.Equal(2.5, DescriptorTemplateVisitor.ReadDouble(number));
            DescriptorTemplateVisitor.WriteString("n/a", number);
            // Text that does not parse reads as 0 instead of throwing.
            Assert.Equal(0, DescriptorTemplateVisitor.ReadDouble(number));
        }

        [Fact]
        public void TimeFieldRoundTripsAndIsBlankWhenNotUsed()
        {
            var time = new DateTime(2026, 12, 14, 19, 48, 30);
            // Round trip through the raw bytes. The pattern stops at seconds, so a time with
            // milliseconds would come back without them.
            Assert.Equal(time, new AwnDateTime(new AwnDateTime(time).GetData()).Time);

            var notUsed = new AwnDateTime(AwnDateTimeType.NotUsed);
            Assert.Equal(DateTime.MinValue, (DateTime)notUsed);
            // Fourteen spaces fill the 28-byte field.
            Assert.Equal(new string(' ', 14), DescriptorTemplateVisitor.ReadRawString(notUsed.GetData()));
        }
    }
}
