using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;
using Xunit;
using static Ralsalia.Common.DesktopUtils.Tests.TestWorld;

namespace Ralsalia.Common.DesktopUtils.Tests
{
    public class SieveTests
    {
        public SieveTests()
        {
            Use();
        }

        private static ISieve Sieve(ImageArea area, IMacroExpander macros = null)
        {
            return T.Self.CreateSieve(area, macros ?? Macros());
        }

        [Fact]
        public void NonRecursiveFilterMatchesWholeNamesDirectlyInItsDirectory()
        {
            var sieve = Sieve(Area(new[] { Rule(@"C:\Data\", "*.DOC", false) }));

            Assert.False(sieve.IsFileNotInSieve(@"c:\data", "a.doc"));
            Assert.False(sieve.IsFileNotInSieve(@"C:\DATA", "B.Doc"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\data", "a.docx"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\data\sub", "a.doc"));
            // A file-name filter never takes in a directory.
            Assert.True(sieve.IsDirectoryNotInSieve(@"c:\data"));
        }

        [Fact]
        public void RecursiveMatchAllTakesInTheWholeSubtree()
        {
            var sieve = Sieve(Area(new[] { Rule(@"c:\data", "*", true), Rule(@"c:\flat", "*", false) }));

            Assert.False(sieve.IsFileNotInSieve(@"c:\data\x\y", "any.bin"));
            Assert.False(sieve.IsDirectoryNotInSieve(@"c:\data\x"));
            Assert.False(sieve.IsDirectoryNotInSieve(@"c:\flat"));
            Assert.True(sieve.IsDirectoryNotInSieve(@"c:\flat\x"));
            Assert.True(sieve.IsDirectoryNotInSieve(@"c:\database"));
        }

        [Fact]
        public void RawRegexFilterAfterBar()
        {
            var sieve = Sieve(Area(new[] { Rule(@"c:\logs", @"|a[0-9]+\.log", false) }));

            Assert.False(sieve.IsFileNotInSieve(@"c:\logs", "a12.log"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\logs", "ab.log"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\logs", "a12.logx"));
        }

        [Fact]
        public void ExcludeRuleWinsOverInclude()
        {
            var sieve = Sieve(Area(new[] { Rule(@"c:\", "*", true) }, Rule(@"c:\data\tmp", "*.tmp", true)));

            Assert.True(sieve.IsFileNotInSieve(@"c:\data\tmp\x", "a.tmp"));
            Assert.True(sieve.IsFileInExcludeList(@"c:\data\tmp", "A.TMP"));
            Assert.False(sieve.IsFileNotInSieve(@"c:\data\tmp\x", "a.txt"));
        }

        [Fact]
        public void ExcludedDirectoryItsAncestorsAndItsSubtreeAreOutside()
        {
            var sieve = Sieve(Area(new[] { Rule(@"c:\", "*", true) }, Rule(@"c:\data\cache", "*", true)));

            Assert.True(sieve.IsDirectoryNotInSieve(@"c:\data"));
            Assert.True(sieve.IsDirectoryNotInSieve(@"c:\data\cache"));
            Assert.True(sieve.IsDirectoryNotInSieve(@"c:\data\cache\x\y"));
            Assert.False(sieve.IsDirectoryNotInSieve(@"c:\other"));
            Assert.False(sieve.IsDirectoryNotInSieve(@"c:\data\cached"));
        }

        [Fact]
        public void MacroInRulePathGivesOneRulePerValue()
        {
            var macros = Macros(new MacroExpansion { Name = "%Profiles%", Values = new[] { @"C:\Users\Ann", @"c:\users\bob" } });
            var sieve = Sieve(Area(new[] { Rule(@"%PROFILES%\Docs", "*", true) }), macros);

            Assert.False(sieve.IsFileNotInSieve(@"c:\users\ann\docs", "a.txt"));
            Assert.False(sieve.IsFileNotInSieve(@"c:\users\bob\docs\x", "b.txt"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\users\cid\docs", "c.txt"));
        }

        [Fact]
        public void RestoreServerSieveTakesInUnprotectedAndDoNotRestoreAreas()
        {
            var policy = new DesktopPolicy
            {
                UnprotectedArea = Area(new[] { Rule(@"c:\temp", "*", true) }),
                DoNotRestoreArea = Area(new[] { Rule(@"c:\pagefile", "*", true) })
            };
            var sieve = T.Self.CreateMachineAreaSieve(policy, Macros(), MachineSieveType.RestoreServer);

            Assert.False(sieve.IsFileNotInSieve(@"c:\temp", "a"));
            Assert.False(sieve.IsFileNotInSieve(@"c:\pagefile", "b"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\users", "c"));
            Assert.False(sieve.IsDirectoryNotInSieve(@"c:\pagefile\x"));
        }

        [Fact]
        public void LocalScanSieveTakesInUnprotectedAreaOutsideExtraDedupArea()
        {
            var policy = new DesktopPolicy
            {
                UnprotectedArea = Area(new[] { Rule(@"c:\temp", "*", true) }),
                ExtraDedupArea = Area(new[] { Rule(@"c:\temp\keep", "*", true) })
            };
            var sieve = T.Self.CreateMachineAreaSieve(policy, Macros(), MachineSieveType.LocalScan);

            Assert.False(sieve.IsFileNotInSieve(@"c:\temp", "a"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\temp\keep", "b"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\users", "c"));
        }

        [Fact]
        public void DownloadBiSieveWorksWithoutUserArea()
        {
            var policy = new DesktopPolicy
            {
                UnprotectedArea = Area(new[] { Rule(@"c:\temp", "*", true) }),
                BiRules = new BiRules { DoNotDownloadAsImageArea = Area(new[] { Rule(@"c:\drivers", "*.sys", true) }) }
            };
            var sieve = T.Self.CreateMachineAreaSieve(policy, Macros(), MachineSieveType.DownloadBi);

            Assert.False(sieve.IsFileNotInSieve(@"c:\drivers\x", "a.sys"));
            Assert.True(sieve.IsFileNotInSieve(@"c:\drivers\x", "a.dll"));
        }

        [Fact]
        public void PredicateTestsDirectoriesAndFilesAndLeavesTheRootOut()
        {
            var manifest = new Manifest.Manifest();
            var data = manifest.AddVolume("C").AddDirectoryEntry("Data");
            var file = data.AddFileEntry("a.doc");
            var predicate = T.Self.CreateSievePredicate(Macros(), Area(new[] { Rule(@"c:\data", "*.doc", false), Rule(@"c:", "*", true) }));

            Assert.True(predicate.IsFileInSieve(file));
            Assert.True(predicate.IsFileInSieve(data));
            Assert.True(predicate.IsFileNotInSieve(manifest));
            Assert.True(T.Self.CreateSievePredicate(Macros(), (ImageArea)null).IsFileNotInSieve(file));
        }

        [Fact]
        public void AncestorsOfAMixedCaseExcludeAreOutsideWithAnExpanderThatKeepsCase()
        {
            var sieve = new Sieve(Area(new[] { Rule(@"HKLM", "*", true) }, Rule(@"HKLM\Software\Cache", "*", true)), new AsIsExpander());

            Assert.True(sieve.IsDirectoryNotInSieve(@"HKLM\Software"));
        }

        private sealed class AsIsExpander : IMacroExpander
        {
            public string[] Expand(string s)
            {
                return new[] { s };
            }

            public System.Collections.Generic.List<MacroExpansion> MacroDictionary
            {
                get { return new System.Collections.Generic.List<MacroExpansion>(); }
            }
        }
    }
}
