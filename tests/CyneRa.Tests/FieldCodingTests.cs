using System;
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
    }
}
