using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Management.AppImporting.Common;
using Xunit;

namespace Ralsalia.Desktop.AppConvert.Tests
{
    /// <summary>
    /// The import of an app stack in the converter's own world: the layer gets what the recording
    /// after the install holds and the one before it lacks. The hive and the hard link step are the
    /// converter's own test doubles; the recordings and the fusion database are temporary folders.
    /// </summary>
    [Collection("World")]
    public class AppConverterTests : IDisposable
    {
        private readonly ConvertWorld world = new ConvertWorld();

        public void Dispose()
        {
            T.SetWorld(null);
            RealForAppStack.SetMacroExpander(null);
            if (Directory.Exists(world.Root)) Directory.Delete(world.Root, true);
        }

        /// <summary>
        /// The converter's world with what cannot run here replaced: the Windows privilege, file
        /// system and directory scrub calls. Its paths are the recording folders; its sieve stands
        /// for the one built from the policy that Init reads off the mounted stack.
        /// </summary>
        private class ConvertWorld : RealForAppStack, IPathLore
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            public override IWin32PrivilegeWrapper GetWin32PrivilegeWrapper() { return new Stub<IWin32PrivilegeWrapper>().Object; }
            public override IPathLore GetPathLore() { return this; }
            public string GetPath(SpecialPath path)
            {
                switch (path)
                {
                    case SpecialPath.PreLayerRecordingPath: return Path.Combine(Root, "pre");
                    case SpecialPath.PostLayerRecordingPath: return Path.Combine(Root, "post");
                    case SpecialPath.FusionDatabaseDir: return Path.Combine(Root, "FusionDatabase");
                    default: throw new NotSupportedException(path.ToString());
                }
            }
            public string ImageCachePath(ImageIdentifier identifier) { throw new NotSupportedException(); }
            public string NewImageCachePath(ImageIdentifier identifier) { throw new NotSupportedException(); }
            public string EvictionDirForPath(string path) { throw new NotSupportedException(); }
            public string EphemeralPath(string fileName) { throw new NotSupportedException(); }

            public override ISieve CreateMachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType) { return null; }
            public override void RecursiveDirectoryDelete(string fullPath)
            {
                if (Directory.Exists(fullPath)) Directory.Delete(fullPath, true);
            }
            public override IWin32FileSystem GetWin32FileSystem()
            {
                return new Stub<IWin32FileSystem>().Answer("CreateDirectory", args => { Directory.CreateDirectory((string)args[0]); return null; }).Object;
            }
        }

        private class Doubles : IAppStackIngredientsGenerator, IAppStackHive, IAppStackHardLinkAndManifest, IWritePermissionResolver, IWorkingPath
        {
            public readonly List<string> Steps = new List<string>();
            public IAppStackHive CreateAppStackHive() { return this; }
            public IAppStackHardLinkAndManifest CreateAppStackHardLinkAndManifest() { return this; }
            public void Translate() { Steps.Add("hive"); }
            public void Translate(ISieve sieve) { Steps.Add("manifest"); }
            public HardLinkStore LayerHardLinkStore { get { return null; } }
            public IStreamingManifest LayerManifest { get { return null; } }
            public void SetWritePermission(string path) { Steps.Add("grant " + path); }
            public void RevertWritePermission(string path) { Steps.Add("revert " + path); }
            public string VirtualDiskMountPath { get { return @"d:\mount"; } }
            public string Svroot { get { return "SVROOT"; } }
            public string TempDir { get { return @"d:\temp"; } }
            public string PvdId { get { return "1"; } }
        }

        private void Record(SpecialPath recording, DllProductId[] dlls, InfInfo[] drivers, FusionAssemblyInfo[] assemblies)
        {
            string folder = world.GetPath(recording);
            Directory.CreateDirectory(folder);
            XmlUtils.XmlSerializeObject(dlls, Path.Combine(folder, "dllProductIds.xml"));
            XmlUtils.XmlSerializeObject(new DriverBundle { InfInfo = drivers }, Path.Combine(folder, "driverBundle.xml"));
            XmlUtils.XmlSerializeObject(new MachineInventory(), Path.Combine(folder, "machineInventory.xml"));
            XmlUtils.XmlSerializeObject(assemblies, Path.Combine(folder, "fusion.xml"));
        }

        [Fact]
        public void TheLayerKeepsWhatTheInstallAddedAndTheFusionDeltaIsWrittenWithWriteAccess()
        {
            var office = new DllProductId { DllPath = @"c:\office\word.dll", ProductId = "w" };
            var app = new DllProductId { DllPath = @"c:\app\app.dll", ProductId = "a" };
            var driver = new InfInfo { InfName = "app.inf" };
            var oldAssembly = new FusionAssemblyInfo { DisplayName = "Old", Path = @"c:\old.dll" };
            var newAssembly = new FusionAssemblyInfo { DisplayName = "New", Path = @"c:\new.dll" };
            Record(SpecialPath.PreLayerRecordingPath, new[] { office }, new InfInfo[0], new[] { oldAssembly });
            Record(SpecialPath.PostLayerRecordingPath, new[] { office, app }, new[] { driver }, new[] { oldAssembly, newAssembly });
            var doubles = new Doubles();
            RealForAppStack.SetMacroExpander(new MacroExpanderLogic(new List<MacroExpansion>()));

            AppStackIngredients layer = new AppConverter(doubles, doubles, doubles).ImportFromAppStack();

            Assert.Equal(new[] { app }, layer.dllProductIds);
            Assert.Equal("app.inf", Assert.Single(layer.driverBundle.InfInfo).InfName);
            Assert.Empty(layer.machineInventory.AddRemovePrograms);
            string fusion = world.GetPath(SpecialPath.FusionDatabaseDir);
            Assert.Equal(new[] { "grant " + fusion, "revert " + fusion, "hive", "manifest" }, doubles.Steps);
            string written = Assert.Single(Directory.GetFiles(fusion));
            Assert.Equal("New", Assert.Single(XmlUtils.XmlDeserializeObject<FusionAssemblyInfo[]>(written)).DisplayName);
        }
    }
}
