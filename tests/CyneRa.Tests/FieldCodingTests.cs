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
            var text = new byte[12];

            DescriptorTemplateVisitor.RestartMapping(42, number);
            DescriptorTemplateVisitor.DeleteMapping('E', flag);
            DescriptorTemplateVisitor.RegisterMapping("AWN", text);

            Assert.Equal(42, DescriptorTemplateVisitor.NewMapping(number));
            Assert.Equal('E', DescriptorTemplateVisitor.SetupMapping(flag));
            Assert.Equal("AWN", DescriptorTemplateVisitor.QueryMapping(text));
            Assert.Equal("AWN   ", DescriptorTemplateVisitor.ViewMapping(text));
        }

        [Fact]
        public void BlankAndOutOfRangeNumbersFollowTheFieldRules()
        {
            var number = new byte[8];
            DescriptorTemplateVisitor.ListMapping(number);

            Assert.Equal(0, DescriptorTemplateVisitor.NewMapping(number));
            Assert.Equal(-4, DescriptorTemplateVisitor.ReflectMapping(number, true));
            Assert.Throws<AwnIllegalNumberException>(() => DescriptorTemplateVisitor.RestartMapping(10000, number));

            DescriptorTemplateVisitor.RegisterMapping("-3", number);
            Assert.Throws<AwnIllegalNumberException>(() => DescriptorTemplateVisitor.NewMapping(number));
        }

        [Fact]
        public void TextIsCutToItsFieldAndFlagsAndDoublesReadAsTheCodeRules()
        {
            var text = new byte[8];
            DescriptorTemplateVisitor.RegisterMapping("NETMAN-1", text);
            Assert.Equal("NETM", DescriptorTemplateVisitor.QueryMapping(text));

            var flag = new byte[2];
            DescriptorTemplateVisitor.StartMapping(true, flag);
            Assert.True(DescriptorTemplateVisitor.VisitMapping(flag));
            DescriptorTemplateVisitor.StartMapping(false, flag);
            Assert.False(DescriptorTemplateVisitor.VisitMapping(flag));

            var number = new byte[16];
            DescriptorTemplateVisitor.RegisterMapping("2.5", number);
            Assert.Equal(2.5, DescriptorTemplateVisitor.CallMapping(number));
            DescriptorTemplateVisitor.RegisterMapping("n/a", number);
            Assert.Equal(0, DescriptorTemplateVisitor.CallMapping(number));
        }

        [Fact]
        public void TimeFieldRoundTripsAndIsBlankWhenNotUsed()
        {
            var time = new DateTime(2026, 12, 14, 19, 48, 30);
            Assert.Equal(time, new AwnDateTime(new AwnDateTime(time).GetData()).Time);

            var notUsed = new AwnDateTime(AwnDateTimeType.NotUsed);
            Assert.Equal(DateTime.MinValue, (DateTime)notUsed);
            Assert.Equal(new string(' ', 14), DescriptorTemplateVisitor.ViewMapping(notUsed.GetData()));
        }
    }
}
