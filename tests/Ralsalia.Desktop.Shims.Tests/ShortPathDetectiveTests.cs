using Ralsalia.Desktop.Shims;
using Xunit;

namespace Ralsalia.Desktop.Shims.Tests
{
    /// <summary>
    /// How the short path mender picks the 8.3 path out of a registry command line.
    /// </summary>
    public class ShortPathDetectiveTests
    {
        [Fact]
        public void TheShortPathIsTheCommandUpToTheFirstSpaceOrComma()
        {
            Assert.Equal(@"C:\PROGRA~1\App\app.exe", ShortPathDetective.ExtractShortPath(@"C:\PROGRA~1\App\app.exe,0 /x"));
        }

        [Fact]
        public void AQuotedShortPathKeepsItsQuotesAndSpaces()
        {
            Assert.Equal("\"C:\\PROGRA~1\\My App\\app.exe\"", ShortPathDetective.ExtractShortPath("\"C:\\PROGRA~1\\My App\\app.exe\" %1"));
        }

        [Fact]
        public void AValueWithoutTildeHasNoShortPath()
        {
            Assert.Null(ShortPathDetective.ExtractShortPath(@"C:\Program Files\App\app.exe"));
        }
    }
}
