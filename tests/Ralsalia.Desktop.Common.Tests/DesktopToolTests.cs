using Ralsalia.Desktop.Common.WinPE;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    [Collection("World")]
    public class DesktopToolTests
    {
        private readonly TestWorld world = new TestWorld();

        [Fact]
        public void SystemFoldersDeriveFromTheSystemDirectory()
        {
            world.SystemDir = @"D:\Win\system32";
            Assert.Equal("D:", SystemFolders.GetSystemVolume());
            Assert.Equal(@"D:\Win", SystemFolders.GetWindowsDirectory());
            Assert.Equal(@"D:\Win\syswow64", SystemFolders.GetSysWow64Directory());
        }

        [Fact]
        public void ExtractRunsSevenZipBesideTheExecutableAndWrapsAFailure()
        {
            new Extractor().Extract(@"C:\t\bundle.exe", @"C:\t\out", false);
            var start = Assert.Single(world.Started);
            Assert.Equal(@"C:\Program Files\Mirage\7z.exe", start.FileName);
            Assert.Equal(@"e ""C:\t\bundle.exe"" -y -r -o""C:\t\out""", start.Arguments);

            world.ProcessesFail = true;
            Assert.Throws<ExtractorFailedException>(() => new Extractor().Extract("a", "b", false));
        }
    }
}
