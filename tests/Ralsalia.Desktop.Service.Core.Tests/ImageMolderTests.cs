using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Tee;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    [Collection("World")]
    public class ImageMolderTests
    {
        /// <summary>
        /// The desktop utilities' world, as the server's report sets it before it molds a desktop's
        /// manifest (SmallManifestMolder).
        /// </summary>
        public ImageMolderTests()
        {
            T.SetWorld(new Ralsalia.Common.DesktopUtils.Real());
        }

        private static Signature Sig(int n)
        {
            return new Signature(0x0102030405060708L, n);
        }

        private static ManifestTree Windows(params object[] namesAndSignatures)
        {
            var manifest = new ManifestTree();
            var windows = manifest.AddVolume("C").AddDirectoryEntry("Windows");
            for (int i = 0; i < namesAndSignatures.Length; i += 2)
            {
                var file = windows.AddFileEntry((string)namesAndSignatures[i]);
                file.DataSignature = Sig((int)namesAndSignatures[i + 1]);
                file.MetaSignature = Sig((int)namesAndSignatures[i + 1] + 100);
            }
            return manifest;
        }

        private static RulesDirectory Rule(string path, string filter, bool recursive)
        {
            return new RulesDirectory { path = path, filter = filter, recursive = recursive };
        }

        /// <summary>
        /// A policy whose base image download keeps the whole of C but files named "skip.*".
        /// </summary>
        private static readonly DesktopPolicy Policy = new DesktopPolicy
        {
            UnprotectedArea = new ImageArea { IncludeList = new[] { Rule(@"c:", "*", true) }, ExcludeList = new[] { Rule(@"c:\windows", "skip.*", false) } },
            BiRules = new BiRules { DoNotDownloadAsImageArea = new ImageArea { IncludeList = new RulesDirectory[0], ExcludeList = new RulesDirectory[0] } }
        };

        private static IImageIngredients Image(int id, ManifestTree manifest)
        {
            return new ImageIngredients(new ImageIdentifier(id, ImageVersion.ZeroVersion), manifest, new MacroExpanderLogic(new List<MacroExpansion>()), null, null, null);
        }

        private static IImageMolder Mold(ManifestTree cvd, ManifestTree oldBi, ManifestTree newBi)
        {
            IImageMolder molder = new ImageMolder(Image(0, cvd), Image(1, oldBi), new IImageIngredients[0],
                Image(2, newBi), new IImageIngredients[0], Image(2, newBi), new IImageIngredients[0], Policy);
            molder.Mold();
            return molder;
        }

        [Fact]
        public void NewBaseImageReplacesTheOldOneAndUserFilesStay()
        {
            ManifestTree cvd = Windows("a.dll", 3, "b.dll", 4, "user.doc", 9);

            IImageMolder molder = Mold(cvd, Windows("a.dll", 3, "b.dll", 4), Windows("b.dll", 14, "c.dll", 5));

            var files = molder.NewCvdManifest.OfType<FileEntry>().ToDictionary(f => f.Name, f => f.DataSignature);
            Assert.Equal(new[] { "b.dll", "c.dll", "user.doc" }, files.Keys.OrderBy(n => n));
            Assert.Equal(Sig(14), files["b.dll"]);
            Assert.Equal(Sig(9), files["user.doc"]);
        }

        [Fact]
        public void WhatTheSieveKeepsOutOfTheNewImageIsNotBrought()
        {
            IImageMolder molder = Mold(Windows("a.dll", 3), Windows("a.dll", 3), Windows("a.dll", 3, "skip.dll", 6));

            Assert.DoesNotContain(molder.NewCvdManifest, node => node.Name == "skip.dll");
            Assert.DoesNotContain(molder.GetSievedManifest(new ImageIdentifier(2, ImageVersion.ZeroVersion)), node => node.Name == "skip.dll");
        }

        [Fact]
        public void AHardLinkGroupSplitInTheNewImageIsSentAsItsPartsAndAnUnchangedOneIsNot()
        {
            var local = new HardLinkVolumeMap { { 'c', new HardLinkIndexMap { { 7, new HashSet<string> { @"c:\a", @"c:\b", @"c:\c" } }, { 8, new HashSet<string> { @"c:\d", @"c:\e" } } } } };
            var future = new HardLinkVolumeMap { { 'c', new HardLinkIndexMap { { 1, new HashSet<string> { @"c:\a", @"c:\b" } }, { 2, new HashSet<string> { @"c:\c" } }, { 3, new HashSet<string> { @"c:\d", @"c:\e" } } } } };

            HardLinkVolumeMap changed = HardLinkSubtractor.Subtract(future, local, new ManifestTree());

            Assert.Equal(new long[] { 1, 2 }, changed['c'].Keys.OrderBy(k => k));
        }
    }
}
