using Ralsalia.Common.SerializedObjects;
using Xunit;
using static Ralsalia.Common.DesktopUtils.Tests.TestWorld;

namespace Ralsalia.Common.DesktopUtils.Tests
{
    public class MacroExpanderTests
    {
        [Fact]
        public void FirstMacroInListOrderGivesOneLowercasedPathPerValue()
        {
            var macros = Macros(
                new MacroExpansion { Name = "%A%", Values = new[] { "X1", "x2" } },
                new MacroExpansion { Name = "%B%", Values = new[] { "y" } });

            Assert.Equal(new[] { @"c:\x1\%b%\x1", @"c:\x2\%b%\x2" }, macros.Expand(@"C:\%a%\%B%\%A%"));
        }

        [Fact]
        public void PathWithoutMacroIsOnlyLowercased()
        {
            Assert.Equal(new[] { @"c:\windows" }, Macros(new MacroExpansion { Name = "%A%", Values = new[] { "x" } }).Expand(@"C:\Windows"));
        }

        [Fact]
        public void MacroWithoutValuesDropsThePath()
        {
            Assert.Empty(Macros(new MacroExpansion { Name = "%A%" }).Expand(@"c:\%A%"));
        }
    }
}
