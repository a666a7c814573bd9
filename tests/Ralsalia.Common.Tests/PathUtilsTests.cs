using Xunit;

namespace Ralsalia.Common.Tests
{
    public class PathUtilsTests
    {
        [Fact]
        public void BuildPathPutsTheVolumeAsAFolderUnderTheVersion()
        {
            Assert.Equal(@"v3\C\Users\x.txt", PathUtils.BuildPath("v3", @"C:\Users\x.txt"));
            Assert.Equal(@"tmp\D\a", PathUtils.GetTempPath(@"D:\a"));
        }

        [Fact]
        public void ChildNeedsASeparatorAfterTheDirectory()
        {
            Assert.True(PathUtils.IsChild(@"C:\a\b", @"C:\A"));
            Assert.False(PathUtils.IsChild(@"C:\ab", @"C:\a"));
            Assert.True(PathUtils.IsDirectChild(@"C:\a\b", @"C:\a"));
            Assert.False(PathUtils.IsDirectChild(@"C:\a\b\c", @"C:\a"));
        }

        [Fact]
        public void UnvolumizedPathIsUndoneByVolumizePath()
        {
            string unvolumized = PathUtils.UnvolumizedPath(@"C:\dir\f");
            Assert.Equal(@"C\dir\f", unvolumized);
            Assert.Equal(@"C:\dir\f", PathUtils.VolumizePath(unvolumized));
        }

        [Fact]
        public void NormalizeTurnsAnySeparatorsIntoOneBackslash()
        {
            Assert.Equal(@"C:\a\b", PathUtils.Normalize("C:/a//b"));
            Assert.Equal("C:", PathUtils.Normalize("C:"));
        }

        [Fact]
        public void FullPathJoinsComponentsWithoutDoubleSlashes()
        {
            Assert.Equal(@"C:\a\b\c", PathUtils.FullPath(@"C:\a\", @"\b\", "c"));
            Assert.Equal(@"\\?\GLOBALROOT\dev\x", PathUtils.FullPathWithGlobalRootPrefix(new[] { "dev", "x" }));
        }

        [Fact]
        public void ExtensionIsNullWithoutDotOrAfterATrailingDot()
        {
            Assert.Equal("txt", PathUtils.Extension(@"a.b\c.txt"));
            Assert.Null(PathUtils.Extension("c."));
            Assert.Null(PathUtils.Extension("c"));
        }

        [Fact]
        public void PathWithoutVolumeOfABareVolumeIsEmpty()
        {
            Assert.Equal(@"dir\f", PathUtils.PathWithoutVolume(@"C:\dir\f"));
            Assert.Equal("", PathUtils.PathWithoutVolume(@"C:\"));
            Assert.Equal(@"E:\dir\f", PathUtils.ChangeVolumeLetter(@"C:\dir\f", 'E'));
        }

        [Fact]
        public void PrependedLongPathPrefixIsNotAddedTwice()
        {
            string prefixed = PathPrepender.PrependAbsoluteFilePath(@"C:\a");
            Assert.Equal(@"\\?\C:\a", prefixed);
            Assert.Equal(prefixed, PathPrepender.PrependAbsoluteFilePath(prefixed));
            Assert.Throws<RelativePathException>(() => PathPrepender.PrependAbsoluteFilePath(@"a\b"));
        }
    }
}
