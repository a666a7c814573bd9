using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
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
    /// The import of an app stack: the layer gets what the recording after the install holds and
    /// the one before it lacks. The hive and the hard link step are the converter's own test doubles.
    /// </summary>
    [Collection("World")]
    public class AppConverterTests : IDisposable
    {
        private readonly ConvertWorld world = new ConvertWorld();

        public void Dispose()
        {
            world.Dispose();
        }

        private class ConvertWorld : StackWorld, IPathLore
        {
            public override IPathLore GetPathLore() { return this; }
            public string GetPath(SpecialPath path)
            {
                switch (path)
                {
                    case SpecialPath.PreLayerRecordingPath: return @"d:\rec\pre";
                    case SpecialPath.PostLayerRecordingPath: return @"d:\rec\post";
                    case SpecialPath.FusionDatabaseDir: return @"d:\data\FusionDatabase";
                    default: throw new NotSupportedException(path.ToString());
                }
            }
            public string ImageCachePath(ImageIdentifier identifier) { throw new NotSupportedException(); }
            public string NewImageCachePath(ImageIdentifier identifier) { throw new NotSupportedException(); }
            public string EvictionDirForPath(string path) { throw new NotSupportedException(); }
            public string EphemeralPath(string fileName) { throw new NotSupportedException(); }

            public override K[] SubtractArrays<K>(K[] newArray, K[] oldArray) { return ArrayComparer.SubtractArrays(newArray, oldArray); }
            public override Guid CreateGuid() { return Guid.NewGuid(); }
            public override void XmlSerializeObject<K>(K obj, string filePath) { XmlUtils.XmlSerializeObject(obj, Local(filePath)); }
            public override IMacroExpander CreateMacroExpander() { return null; }
            public override ISieve CreateMachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType) { return null; }
            public override void RecursiveDirectoryDelete(string fullPath)
            {
                if (Directory.Exists(Local(fullPath))) Directory.Delete(Local(fullPath), true);
            }
            public override IWin32FileSystem GetWin32FileSystem() { return (IWin32FileSystem)new CreateDirectoryOnly(this).GetTransparentProxy(); }
        }

        /// <summary>The file system of the world: it only creates folders.</summary>
        private class CreateDirectoryOnly : RealProxy
        {
            private readonly StackWorld world;
            public CreateDirectoryOnly(StackWorld world) : base(typeof(IWin32FileSystem)) { this.world = world; }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Assert.Equal("CreateDirectory", call.MethodName);
                Directory.CreateDirectory(world.Local((string)call.Args[0]));
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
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

        private void Record(string recording, DllProductId[] dlls, InfInfo[] drivers, FusionAssemblyInfo[] assemblies)
        {
            world.Write(dlls, @"d:\rec\" + recording + @"\dllProductIds.xml");
            world.Write(new DriverBundle { InfInfo = drivers }, @"d:\rec\" + recording + @"\driverBundle.xml");
            world.Write(new MachineInventory(), @"d:\rec\" + recording + @"\machineInventory.xml");
            world.Write(assemblies, @"d:\rec\" + recording + @"\fusion.xml");
        }

        [Fact]
        public void TheLayerKeepsWhatTheInstallAddedAndTheFusionDeltaIsWrittenWithWriteAccess()
        {
            var office = new DllProductId { DllPath = @"c:\office\word.dll", ProductId = "w" };
            var app = new DllProductId { DllPath = @"c:\app\app.dll", ProductId = "a" };
            var driver = new InfInfo { InfName = "app.inf" };
            var oldAssembly = new FusionAssemblyInfo { DisplayName = "Old", Path = @"c:\old.dll" };
            var newAssembly = new FusionAssemblyInfo { DisplayName = "New", Path = @"c:\new.dll" };
            Record("pre", new[] { office }, new InfInfo[0], new[] { oldAssembly });
            Record("post", new[] { office, app }, new[] { driver }, new[] { oldAssembly, newAssembly });
            var doubles = new Doubles();

            AppStackIngredients layer = new AppConverter(doubles, doubles, doubles).ImportFromAppStack();

            Assert.Equal(new[] { app }, layer.dllProductIds);
            Assert.Equal("app.inf", Assert.Single(layer.driverBundle.InfInfo).InfName);
            Assert.Empty(layer.machineInventory.AddRemovePrograms);
            Assert.Equal(new[] { @"grant d:\data\FusionDatabase", @"revert d:\data\FusionDatabase", "hive", "manifest" }, doubles.Steps);
            string written = Assert.Single(Directory.GetFiles(world.Local(@"d:\data\FusionDatabase")));
            Assert.Equal("New", Assert.Single(XmlUtils.XmlDeserializeObject<FusionAssemblyInfo[]>(written)).DisplayName);
        }
    }
}
