using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    [CollectionDefinition("World", DisableParallelization = true)]
    public class WorldCollection
    {
    }

    /// <summary>
    /// The desktop world for the tests: the thread, event and monitor calls go to .NET as the
    /// service's own world does, the registry is a MemoryKey tree and the directory and WMI
    /// answers are set by each test.
    /// </summary>
    public class TestWorld : T
    {
        public readonly MemoryKey Hklm = new MemoryKey("HKLM");
        public readonly QuitEvent Quit;
        public readonly List<string> Malfunctions = new List<string>();
        public readonly Dictionary<string, string[]> MemberOf = new Dictionary<string, string[]>();
        public string Computer;
        public Func<string, ICollection<IWMIObject>> Wmi;
        public IWMIFixer Fixer;
        public OperatingSystem Os = new OperatingSystem(PlatformID.Win32NT, new Version(10, 0));
        public IWin32PrivilegeWrapper PrivilegeWrapper;
        public string SystemDir = @"C:\Windows\system32";
        public readonly List<ProcessStartInfo> Started = new List<ProcessStartInfo>();
        public bool ProcessesFail;
        public IWin32Api Win32Api;
        public int LastWin32Error;

        private class NoThrottle : IThrottler
        {
            public void ThrottleIo() { }
            public void Disable() { }
            public void NotifyTransferEndedAndEnable() { }
            public void NotifyUploadingState() { }
        }

        public TestWorld()
        {
            SetWorld(this);
            Quit = new QuitEvent();
        }

        private class Event : IAutoResetEvent
        {
            private readonly AutoResetEvent inner = new AutoResetEvent(false);
            public bool WaitOne(int millisecondsTimeout) { return inner.WaitOne(millisecondsTimeout); }
            public bool WaitOne(TimeSpan timeout) { return inner.WaitOne(timeout); }
            public void Set() { inner.Set(); }
            public WaitHandle AsWaitHandle() { return inner; }
        }

        private class Worker : IThread
        {
            private readonly Thread inner;
            public Worker(ThreadStart func) { inner = new Thread(func) {IsBackground = true}; }
            public void Start() { inner.Start(); }
            public void Join() { inner.Join(); }
            public bool Join(int millisecondsTimeout) { return inner.Join(millisecondsTimeout); }
        }

        public override IAutoResetEvent CreateEvent() { return new Event(); }
        public override IThread CreateThread(ThreadStart func) { return new Worker(func); }
        public override IThread CreateThread(ThreadStart func, bool isBackground) { return new Worker(func); }
        public override int GetManagedThreadId() { return Thread.CurrentThread.ManagedThreadId; }
        public override int WaitAny(WaitHandle[] waitHandles, TimeSpan timeout) { return WaitHandle.WaitAny(waitHandles, timeout); }
        public override void Call(Action action) { action(); }
        public override int GetTickCount() { return Environment.TickCount; }
        public override IQuitEvent GetQuitEvent() { return Quit; }
        public override bool RunTillQuit(Action action, TimeSpan timeout, out Exception innerException) { return Quit.RunTillQuit(action, timeout, out innerException); }
        public override void MalfunctionExit(string reason) { Malfunctions.Add(reason); }
        public override int GetLastWin32Error() { return LastWin32Error; }
        public override IWin32Api GetWin32Api() { return Win32Api; }
        public override IWin32FileSystem GetWin32FileSystem() { return new Win32FileSystem(); }
        public override void MonitorEnter(object obj) { Monitor.Enter(obj); }
        public override void MonitorExit(object obj) { Monitor.Exit(obj); }
        public override bool MonitorWait(object obj, int msecs) { return Monitor.Wait(obj, msecs); }
        public override void MonitorPulse(object obj) { Monitor.Pulse(obj); }

        public override INativeKey OpenNativeKey(IntPtr key, string path, Win32Defs.RegSAM desiredAccess) { return Hklm.Find(path); }
        public override IUpgradeCodeMap CreateUpgradeCodeMap(string softwareKeyPath) { return new UpgradeCodeMap(softwareKeyPath); }
        public override string TransformUninstallId(string subKeyName) { return ProductIdTransformer.TransformUninstallId(subKeyName); }
        public override AddRemoveProgram CollectAddRemoveProgram(INativeKey key) { return AddRemoveProgramMiner.CollectAddRemoveProgram(key); }

        public override string CurrentActiveDirectoryComputerName() { return Computer; }
        public override IEnumerable<string> QueryActiveDirectoryProperty(string objectDn, string attributeName)
        {
            return MemberOf[objectDn.Substring("LDAP://".Length)];
        }

        public override ICollection<IWMIObject> ExecuteWMIQuery(ManagementScope scope, string query) { return Wmi(query); }
        public override IWMIFixer GetWMIFixer() { return Fixer; }
        public override OperatingSystem GetOsVersion() { return Os; }
        public override IWin32PrivilegeWrapper GetWin32PrivilegeWrapper() { return PrivilegeWrapper; }
        public override IThrottler GetThrottler() { return new NoThrottle(); }
        public override List<string> CollectSubKeyNamesRecursively(string parentKeyPath, Func<string, bool> predicate) { return RegistryTools.CollectSubKeyNamesRecursively(parentKeyPath, predicate); }
        public override string GetFolderPath(Environment.SpecialFolder folder) { return SystemDir; }
        public override string MyExecutablePath() { return @"C:\Program Files\Mirage\Ralsalia.Desktop.PE.exe"; }
        public override IProcess StartProcess(ProcessStartInfo startInfo)
        {
            Started.Add(startInfo);
            if (ProcessesFail)
            {
                throw new System.ComponentModel.Win32Exception(2);
            }
            return new Finished();
        }

        private class Finished : IProcess
        {
            public void WaitForExit() { }
            public string WaitForExitWithOutput() { return ""; }
            public int ExitCode { get { return 0; } }
            public int Id { get { return 1; } }
            public string FileName { get { return ""; } }
            public void SafeKill() { }
            public string Arguments { get { return ""; } }
        }
    }

    /// <summary>
    /// A registry key held in memory, with subkeys and values kept in insertion order.
    /// </summary>
    public class MemoryKey : INativeKey
    {
        private readonly string name;
        private readonly List<MemoryKey> subKeys = new List<MemoryKey>();
        private readonly List<NativeRegistryValue> values = new List<NativeRegistryValue>();

        public MemoryKey(string name) { this.name = name; }

        public MemoryKey Add(string path)
        {
            var key = this;
            foreach (var part in path.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = key.subKeys.FirstOrDefault(k => string.Equals(k.name, part, StringComparison.OrdinalIgnoreCase));
                if (next == null)
                {
                    next = new MemoryKey(part);
                    key.subKeys.Add(next);
                }
                key = next;
            }
            return key;
        }

        public MemoryKey Find(string path)
        {
            var key = this;
            foreach (var part in path.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries))
            {
                key = key.subKeys.FirstOrDefault(k => string.Equals(k.name, part, StringComparison.OrdinalIgnoreCase));
                if (key == null)
                {
                    return null;
                }
            }
            return key;
        }

        public MemoryKey With(NativeRegistryValue value) { SetValue(value); return this; }

        public NativeRegistryValue GetValue(string valueName) { return values.FirstOrDefault(v => v.name == valueName); }
        public void SetValue(NativeRegistryValue value) { DeleteValue(value.name); values.Add(value); }
        public void DeleteValue(string valueName) { values.RemoveAll(v => v.name == valueName); }
        public NativeRegistryValue GetValue(int i) { return values[i]; }
        public string GetSubKeyName(int i) { return subKeys[i].name; }
        public string[] GetSubKeyNames() { return subKeys.Select(k => k.name).ToArray(); }
        public string[] GetValueNames() { return values.Select(v => v.name).ToArray(); }
        public INativeKey OpenSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess) { return Find(subKeyName); }
        public INativeKey CreateSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess) { return Add(subKeyName); }
        public void DeleteSubKey(string subKeyName) { subKeys.RemoveAll(k => k.name == subKeyName); }
        public int NumSubKeys { get { return subKeys.Count; } }
        public int NumValues { get { return values.Count; } }
        public string SafeObjectName() { return name; }
        public void Dispose() { }

        public bool IsSymbolicLink() { throw new NotSupportedException(); }
        public INativeKey CreateSubKey(string subKeyName, string className, Win32Defs.RegSAM desiredAccess) { throw new NotSupportedException(); }
        public INativeKey CreateRegistryLink(string subKeyName) { throw new NotSupportedException(); }
        public INativeKey CreateVolatileRegistryLinkWithTarget(string subKeyName, string targetPath) { throw new NotSupportedException(); }
        public void GentlyDeleteSubKey(string subKeyName) { throw new NotSupportedException(); }
        public void SaveToFile(string path) { throw new NotSupportedException(); }
        public void RestoreFromFile(string filePath) { throw new NotSupportedException(); }
        public string ClassString { get { throw new NotSupportedException(); } }
        public byte[] GetSecurityBuffer() { throw new NotSupportedException(); }
        public void SetSecurityBuffer(byte[] securityBuffer) { throw new NotSupportedException(); }
        public void CopySecurity(INativeKey source) { throw new NotSupportedException(); }
        public IntPtr UnsafeHandle { get { throw new NotSupportedException(); } }
    }
}
