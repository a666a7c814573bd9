using Ralsalia.Common;
using Xunit;

namespace Management.ClientCommon.Tests
{
    public class ColumnTests
    {
        private class Description : DescriptionColumnBase<string>
        {
            public Description() : base(ElementProperties.CVD_COMMENT, 100)
            {
            }

            protected override string GetDescription(string item)
            {
                return item;
            }

            public override ColumnInfo Clone()
            {
                return new Description();
            }
        }

        [Fact]
        public void ACellShowsItsTextOnOneLineAndAMissingFieldAsBlank()
        {
            var column = new Description();

            Assert.Equal("a b c", column.CalculatePresentedString("a\r\nb\tc "));
            Assert.Equal("", column.CalculatePresentedString("*Missing Field"));
            Assert.True(column.AreEqual("*Missing Field", ""));
        }
    }
}
