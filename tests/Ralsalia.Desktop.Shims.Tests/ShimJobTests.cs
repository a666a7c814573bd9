using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Authentication;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Shims;
using Ralsalia.Desktop.Tee;
using Xunit;

namespace Ralsalia.Desktop.Shims.Tests
{
    /// <summary>
    /// Shims as the service's injector calls them, in the shims' production world with registry
    /// keys held in memory and the rest of the registry and file work recorded.
    /// </summary>
    public class ShimJobTests : IDisposable
    {
        private readonly ShimWorld world = new ShimWorld();

        public ShimJobTests()
        {
            T.SetWorld(world);
        }

        public void Dispose()
        {
            T.SetWorld(null);
        }

        private static CommitParameters Commit(CommitOperation operation)
        {
            return new CommitParameters
            {
                Operation = operation,
                LoadedMergedSoftwareHive = @"merged\software",
                LoadedMergedSystemHive = @"merged\system\ControlSet001",
                Report = new PreCommitReport { Silent = true },
            };
        }

        [Fact]
        public void PnpTimeoutIsRaisedInTheFutureHiveWithABackupAndRestoredAtStartup()
        {
            world.Config["pnpWindowsNonXpTimeoutSeconds"] = 1800;

            // The service's injector reaches a shim by its policy's assembly path and class name.
            DynamicCall.Call(typeof(PnpTimeoutShim).Assembly.Location, typeof(PnpTimeoutShim).FullName, "OnPreCommit", new object[] { Commit(CommitOperation.Restore) });
            DynamicCall.Call(typeof(PnpTimeoutShim).Assembly.Location, typeof(PnpTimeoutShim).FullName, "OnStartup", new object[] { null });

            Assert.Equal(new[]
            {
                @"backup merged\software\Policies\Microsoft\Windows\DeviceInstall\Settings InstallTimeout=1800",
                @"restore software\Policies\Microsoft\Windows\DeviceInstall\Settings InstallTimeout",
            }, world.Calls);
        }

        [Fact]
        public void PnpTimeoutIsLeftAloneOnXp()
        {
            world.XpHives = true;

            new PnpTimeoutShim().OnPreCommit(Commit(CommitOperation.Restore));
            new PnpTimeoutShim().OnStartup(null);

            Assert.Empty(world.Calls);
        }

        [Fact]
        public void RestorePointSettingsOfTheMachineReplaceTheImagesOnMigrationOnly()
        {
            new RestorePointShim().OnPreCommit(Commit(CommitOperation.Restore));
            Assert.Empty(world.Calls);

            new RestorePointShim().OnPreCommit(Commit(CommitOperation.Migration));

            Assert.Equal(10, world.Calls.Count);
            Assert.Equal(@"nuke merged\system\ControlSet001\services\VSS\Diag\SPP", world.Calls[4]);
            Assert.Equal(@"merge SYSTEM\CurrentControlSet -> merged\system\ControlSet001 services\VSS\Diag\SPP", world.Calls[5]);
            Assert.Equal(@"merge software -> merged\software Microsoft\Windows NT\CurrentVersion\SPP", world.Calls[9]);
        }

        [Theory]
        [InlineData(OSVersion.Win7x64, OSVersion.Win7, false)]
        [InlineData(OSVersion.Win8_0, OSVersion.XP, false)]
        [InlineData(OSVersion.Win7, OSVersion.Win10, true)]
        [InlineData(OSVersion.XP, OSVersion.XP, true)]
        public void UserDataIsRestoredOnlyFromAnImageTheMachineCanTake(OSVersion local, OSVersion image, bool refused)
        {
            world.Versions["software"] = local;
            world.Versions[@"merged\software"] = image;
            var commit = Commit(CommitOperation.RestoreUserData);

            new OperationValidationShim().OnPreCommit(commit);

            Assert.Equal(refused, commit.Report.ContainsErrors());
        }

        [Fact]
        public void AnXpMachineRestoresNoOtherImage()
        {
            world.Versions["software"] = OSVersion.XP;
            world.Versions[@"merged\software"] = OSVersion.Win7;
            var commit = Commit(CommitOperation.Restore);

            new OperationValidationShim().OnPreCommit(commit);

            Assert.Contains("FAILED_TO_VALIDATE_OPERATION", commit.Report.FormattedReport());
        }

        [Fact]
        public void IntelPpmKeepsTheStartValueOfThisMachine()
        {
            var image = world.Keys[@"merged\system\ControlSet001\Services\intelppm"] = new ValueKey(NativeRegistryValue.FromDword("Start", 4));
            world.Keys[@"System\CurrentControlSet\Services\intelppm"] = new ValueKey(NativeRegistryValue.FromDword("Start", 1));

            new IntelPpmShim().OnPreCommit(Commit(CommitOperation.Restore));

            Assert.Equal(1u, NativeRegistryValue.AsDword(image.GetValue("Start")));
        }

        [Fact]
        public void IntelPpmIsDisabledInTheImageWhenThisMachineHasNone()
        {
            var image = world.Keys[@"merged\system\ControlSet001\Services\intelppm"] = new ValueKey(NativeRegistryValue.FromDword("Start", 1));

            new IntelPpmShim().OnPreCommit(Commit(CommitOperation.Restore));

            Assert.Equal(4u, NativeRegistryValue.AsDword(image.GetValue("Start")));
        }

        [Fact]
        public void TheMcAfeeAgentGuidLeavesTheFutureSoftwareHive()
        {
            var agent = world.Keys[@"merged\software\Network Associates\ePolicy Orchestrator\Agent"] = new ValueKey(NativeRegistryValue.FromString("AgentGUID", "{1}"), NativeRegistryValue.FromString("Other", "x"));

            new McAfeeShim().OnPreCommit(Commit(CommitOperation.Restore));

            Assert.Null(agent.GetValue("AgentGUID"));
            Assert.NotNull(agent.GetValue("Other"));
        }

        [Fact]
        public void AnOnlyTls10MachineIsWarnedOnce()
        {
            world.Bools["useSslTransport"] = true;
            world.Tls = SslProtocols.Tls;

            new TlsProtocolEventShim().OnStartup(null);
            new TlsProtocolEventShim().OnStartup(null);

            Assert.Equal(new[] { "event UNSECURE_TLS_VERSION_USED" }, world.Calls);
        }

        [Fact]
        public void TheShimsOwnWorldReadsTheServicesConfiguration()
        {
            T.SetWorld(null);
            var service = new ServiceWorld();
            global::Ralsalia.Desktop.T.SetWorld(service);
            try
            {
                service.Bools["useSslTransport"] = false;

                new TlsProtocolEventShim().OnStartup(null);

                Assert.Equal(new[] { "useSslTransport" }, service.Read);
            }
            finally
            {
                global::Ralsalia.Desktop.T.SetWorld(null);
            }
        }

        /// <summary>
        /// The desktop service's world, as far as the shims' Real forwards to it.
        /// </summary>
        private class ServiceWorld : global::Ralsalia.Desktop.T
        {
            public readonly Dictionary<string, bool> Bools = new Dictionary<string, bool>();
            public readonly List<string> Read = new List<string>();
            public override IConfiguration GetConfiguration() { return new Configuration(new Dictionary<string, int>(), Bools, Read); }
            public override string GetFolderPath(Environment.SpecialFolder folder) { return @"C:\Windows\system32"; }
            public override IPathLore GetPathLore() { return Recorder.Of<IPathLore>(Read); }
            public override IFutureSystem GetFutureSystem() { return Recorder.Of<IFutureSystem>(Read); }
            public override IWin32FileSystem GetWin32FileSystem() { return Recorder.Of<IWin32FileSystem>(Read); }
            public override void RecursiveDirectoryDelete(string fullPath) { Read.Add("delete " + fullPath); }
            public override void CloneDirectoryRecursively(string sourcePath, string destPath) { Read.Add("clone " + sourcePath); }
        }

        [Fact]
        public void DevicePathOfABaseImageUpdateKeepsTheMachinesOwnEntriesAndTheUserDefinedStore()
        {
            const string currentVersion = @"\Microsoft\Windows\CurrentVersion";
            world.Keys[@"orig\software" + currentVersion] = new ValueKey(NativeRegistryValue.FromExpandString("DevicePath", @"%SystemRoot%\inf;C:\Old;C:\Mine"));
            world.Keys[@"old\software" + currentVersion] = new ValueKey(NativeRegistryValue.FromExpandString("DevicePath", @"%SystemRoot%\inf;C:\Old"));
            world.Keys[@"new\software" + currentVersion] = new ValueKey(NativeRegistryValue.FromExpandString("DevicePath", @"%SystemRoot%\inf"));
            world.Keys[@"new\software\Ralsalia\Mirage Desktop Service"] = new ValueKey(NativeRegistryValue.FromString("UserDefinedDriverStore", @"E:\Store"));
            world.Keys[@"changeset\software" + currentVersion] = new ValueKey(NativeRegistryValue.FromExpandString("DevicePath", @"D:\New"));
            var merged = world.Keys[@"merged\software" + currentVersion] = new ValueKey();

            new DevicePathMergeShim().OnBiRegistryMerge(@"\REGISTRY\MACHINE\SOFTWARE", @"orig\software", @"new\software", @"changeset\software", @"merged\software", @"old\software", null);

            Assert.Equal(@"D:\New;%SystemRoot%\inf;C:\Mine;E:\Store", NativeRegistryValue.AsString(merged.GetValue("DevicePath")));
        }

        [Fact]
        public void ALayerKeepsOnlyTheDeviceClassFiltersItAdded()
        {
            const string diskClass = @"\Control\Class\{4d36e967-e325-11ce-bfc1-08002be10318}";
            world.Keys[@"post\system\Control\Class"] = new ValueKey { SubKeys = new[] { "{4d36e967-e325-11ce-bfc1-08002be10318}", "Properties" } };
            world.Keys[@"pre\system" + diskClass] = new ValueKey(NativeRegistryValue.FromMultiString("UpperFilters", new[] { "PartMgr" }));
            var post = world.Keys[@"post\system" + diskClass] = new ValueKey(NativeRegistryValue.FromMultiString("UpperFilters", new[] { "PartMgr", "Encryptor" }));

            new GenericFilterShim().OnLayerRegistryDelta(@"\REGISTRY\MACHINE\SYSTEM", @"pre\system", @"post\system");

            Assert.Equal(new[] { "Encryptor" }, NativeRegistryValue.AsMultiString(post.GetValue("UpperFilters")));
        }

        [Fact]
        public void ARebaseTakesTheNewBaseImagesLinkageOfServicesBoundToNoDevice()
        {
            world.Keys[@"merged\system\ControlSet001\Services"] = new ValueKey { SubKeys = new[] { "Tcpip", "NetBT" } };
            world.Keys[@"bi\system\ControlSet001\Services\Tcpip\Linkage"] = new ValueKey(NativeRegistryValue.FromMultiString("Export", new[] { "Tcpip" }));
            world.Keys[@"bi\system\ControlSet001\Services\NetBT\Linkage"] = new ValueKey(NativeRegistryValue.FromMultiString("Export", new[] { @"\Device\NetBT_Tcpip" }));
            var commit = Commit(CommitOperation.Rebase);
            commit.LoadedNewBiSystemHive = @"bi\system\ControlSet001";

            new ServiceLinkageShim().OnPreCommit(commit);

            Assert.Equal(new[] { @"clone bi\system\ControlSet001\Services\Tcpip\Linkage -> merged\system\ControlSet001\Services\Tcpip\Linkage" }, world.Calls);
        }

        [Fact]
        public void ADownloadedWin10ImageLosesItsPolicyCacheAndHostsGroupPolicyAlone()
        {
            world.Versions[@"merged\software"] = OSVersion.Win10x64;
            world.Keys[@"merged\system\ControlSet001\Services\gpsvc"] = new ValueKey();

            new GroupPolicyShim().OnPreCommit(Commit(CommitOperation.DownloadImage));

            Assert.Equal(new[]
            {
                @"nuke merged\software\Microsoft\Windows\CurrentVersion\Group Policy",
                @"backup merged\system\ControlSet001\Services\gpsvc Type=16",
            }, world.Calls);
        }

        [Fact]
        public void ACancelledCommitGivesAServiceMatchedByTwoPatternsItsOwnStartValueBack()
        {
            world.Strings["prePivotServicesToDisable"] = "Spooler;Spool.*";
            world.Keys[@"System\CurrentControlSet\Services"] = new ValueKey { SubKeys = new[] { "Spooler" } };
            var spooler = world.Keys[@"System\CurrentControlSet\Services\Spooler"] = new ValueKey(NativeRegistryValue.FromDword("Start", 2));

            new PrePivotShim().OnPreCommit(Commit(CommitOperation.Restore));
            Assert.Equal(4u, NativeRegistryValue.AsDword(spooler.GetValue("Start")));
            new PrePivotShim().OnCancelCommit();

            Assert.Equal(2u, NativeRegistryValue.AsDword(spooler.GetValue("Start")));
        }

        [Fact]
        public void AnEmptyRootDeviceListCleansNoRootDevice()
        {
            world.Strings["RootDevicesToClean"] = "";

            new RootDeviceCleanup(CommitOperation.Restore, @"merged\system\ControlSet001", @"merged\software").Go();

            Assert.Empty(world.Calls);
        }

        [Fact]
        public void ALocalVolumeWithoutADriverLeavesNoEmptyVolumeKeyInTheMergedHive()
        {
            world.Keys[@"merged\system\Control\Class\{71A27CDD-812A-11D0-BEC7-08002BE2092F}"] = new ValueKey();
            world.Keys[@"System\CurrentControlSet\Control\DeviceClasses\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}"] = new ValueKey();
            var volumes = world.Keys[@"System\CurrentControlSet\Enum\STORAGE\Volume"] = new ValueKey { SubKeys = new[] { "V1" } };
            volumes.Children["V1"] = new ValueKey();

            VolumeMerger.MergeVolumesFromLocal(@"merged\system");

            Assert.False(world.Keys.ContainsKey(@"merged\system\Enum\STORAGE\Volume\V1"));
        }

        [Fact]
        public void TheLiveBootFolderIsMovedAsideBeforeTheNewOneTakesItsPlace()
        {
            world.Versions[@"merged\software"] = OSVersion.Win8_1x64;
            var pivot = new List<string>();
            var commit = Commit(CommitOperation.Restore);
            commit.PivotDrafter = Recorder.Of<IPivotDrafter>(pivot);
            commit.FuturePathTranslator = Recorder.Of<IPathTranslator>(new List<string>());
            global::Ralsalia.Desktop.T.SetWorld(new ServiceWorld());
            try
            {
                new DiskLayoutFixerForWin8OrLater(commit, PartitionStyle.PARTITION_STYLE_GPT).SetupSystemPartition();
            }
            finally
            {
                global::Ralsalia.Desktop.T.SetWorld(null);
            }

            Assert.Equal(new[]
            {
                @"MovePriorityDirAfterBootNotPrepended S:\EFI\Microsoft\Boot S:\EFI\Microsoft\Boot.Mirage.orig",
                @"MovePriorityDirAfterBootNotPrepended S:\Boot.Mirage S:\EFI\Microsoft\Boot",
            }, pivot.FindAll(call => call.StartsWith("MovePriorityDir")));
        }

        /// <summary>
        /// The shims' production world, with a registry of value-holding keys and recorded calls.
        /// </summary>
        private class ShimWorld : Real
        {
            public readonly Dictionary<string, ValueKey> Keys = new Dictionary<string, ValueKey>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Calls = new List<string>();
            public readonly Dictionary<string, int> Config = new Dictionary<string, int>();
            public readonly Dictionary<string, OSVersion> Versions = new Dictionary<string, OSVersion>();
            public readonly Dictionary<string, bool> Bools = new Dictionary<string, bool>();
            public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
            public readonly Volatile Volatile = new Volatile();
            public bool XpHives;
            public SslProtocols Tls;

            public override bool IsXpHive(string softwareHivePrefix) { return XpHives; }
            public override OperatingSystem GetOsVersion() { return new OperatingSystem(PlatformID.Win32NT, new Version(6, 1)); }
            public override OSVersion GetOsFamilyVersion(string softwareHivePrefix) { return Versions[softwareHivePrefix]; }
            public override OSVersion GetSpecificOsVersion(string softwareHivePrefix, string systemHivePrefixWithControlSet) { return Versions[softwareHivePrefix]; }
            public override IConfiguration GetConfiguration() { return new Configuration(Config, Bools, null, Strings); }
            public override bool SameMachineIdentifier(string futureSoftwareHive) { return false; }
            public override IVolatileConfiguration GetVolatileConfiguration() { return Volatile; }
            public override SslProtocols GetHighestSupportedTlsVersion() { return Tls; }
            public override IEventLogger GetEventLogger() { return new EventLog(Calls); }

            public override void SetRegistryValueWithBackup(IntPtr key, string subkeyPath, NativeRegistryValue value)
            {
                Calls.Add(string.Format("backup {0} {1}={2}", subkeyPath, value.name, NativeRegistryValue.AsDword(value)));
            }

            public override void RestoreRegistryValue(IntPtr key, string subkeyPath, string valueName)
            {
                Calls.Add(string.Format("restore {0} {1}", subkeyPath, valueName));
            }

            public override INativeKey OpenNativeKeyForClasses(IntPtr key, string path, Win32Defs.RegSAM desiredAccess)
            {
                return OpenNativeKey(key, path, desiredAccess);
            }

            public override INativeKey OpenNativeKey(IntPtr key, string path, Win32Defs.RegSAM desiredAccess)
            {
                ValueKey found;
                return Keys.TryGetValue(path, out found) ? found : null;
            }

            public override void NukeRegistryKey(string path) { Calls.Add("nuke " + path); }
            public override void CloneValues(string sourceKey, string targetKey) { Calls.Add(string.Format("clone {0} -> {1}", sourceKey, targetKey)); }

            public override void MergeRegistry(string patch, string target, string suffix, IHiveSieve sieve)
            {
                Calls.Add(string.Format("merge {0} -> {1} {2}", patch, target, suffix));
            }

            public override INativeKey CreateNativeKey(IntPtr key, string keyPath, Win32Defs.RegSAM desiredAccess) { return Keys[keyPath] = new ValueKey(); }
            public override string SeekSystemPartitionPath() { return @"S:"; }
            public override IBcdUtils GetBcdUtils() { return Recorder.Of<IBcdUtils>(Calls); }
            public override void FixMcafeeGptSystemPartitionIfNeeded(IPivotDrafter pivotDrafter) { }
        }

        /// <summary>
        /// Any interface, recording each call with its arguments; a string result is C:\X.
        /// </summary>
        private class Recorder : RealProxy
        {
            private readonly List<string> calls;
            private Recorder(Type type, List<string> calls) : base(type) { this.calls = calls; }
            public static TInterface Of<TInterface>(List<string> calls) { return (TInterface)new Recorder(typeof(TInterface), calls).GetTransparentProxy(); }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                calls.Add(call.MethodName + " " + string.Join(" ", call.Args));
                var type = ((MethodInfo)call.MethodBase).ReturnType;
                var result = type == typeof(string) ? @"C:\X" : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        private class Configuration : IConfiguration
        {
            private readonly Dictionary<string, int> values;
            private readonly Dictionary<string, bool> bools;
            private readonly List<string> read;
            private readonly Dictionary<string, string> strings;
            public Configuration(Dictionary<string, int> values, Dictionary<string, bool> bools, List<string> read = null, Dictionary<string, string> strings = null) { this.values = values; this.bools = bools; this.read = read ?? new List<string>(); this.strings = strings ?? new Dictionary<string, string>(); }
            public int GetConfigInt(string key) { read.Add(key); return values[key]; }
            public bool GetConfigBool(string key) { read.Add(key); return bools[key]; }
            public string GetConfigString(string key) { read.Add(key); return strings[key]; }
            public double GetConfigDouble(string key) { throw new KeyNotFoundException(key); }
            public long GetConfigLong(string key) { throw new KeyNotFoundException(key); }
            public string[] GetConfigMultiString(string key) { throw new KeyNotFoundException(key); }
        }

        private class EventLog : IEventLogger
        {
            private readonly List<string> calls;
            public EventLog(List<string> calls) { this.calls = calls; }
            public void Log(EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message) { calls.Add("event " + majorCode); }
            public void Log(Ralsalia.Common.Events.EventType type, EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message) { calls.Add("event " + majorCode); }
            public void LogOperationProgress(EventLogEntryType level, EventCodes.MinorCode minorCode, string message) { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The volatile configuration's flags, in memory.
        /// </summary>
        private class Volatile : IVolatileConfiguration
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public void SetBoolValue(string key, bool value) { values[key] = value; }
            public bool GetBoolValue(string key) { return (bool)values[key]; }
            public bool GetBoolValue(string key, bool defaultValue) { return values.ContainsKey(key) ? (bool)values[key] : defaultValue; }
            public void DeleteValue(string key) { values.Remove(key); }
            public void Dispose() { }
            public void SetInt32Value(string key, int value) { throw new NotImplementedException(); }
            public int GetInt32Value(string key) { throw new NotImplementedException(); }
            public int GetInt32Value(string key, int defaultValue) { throw new NotImplementedException(); }
            public void SetStringValue(string key, string value) { throw new NotImplementedException(); }
            public string GetStringValue(string key) { throw new NotImplementedException(); }
            public string GetStringValue(string key, string defaultValue) { throw new NotImplementedException(); }
            public void SetInt64Value(string key, long value) { throw new NotImplementedException(); }
            public long GetInt64Value(string key, long defaultValue) { throw new NotImplementedException(); }
        }
    }
}
