/*
 * Supplies the concrete registry, file system, security, event and stream services that the rest
 * of the program reaches through the overridden members of T. The constructor first registers this
 * instance with T.SetWorld, then adjusts privileges and creates the Win32 API, file system,
 * registry and security objects, which are held in static fields. The getters for those objects
 * check that the field was set and throw RealError otherwise. The throttler field is filled only
 * by CreateThrottler, so GetThrottler must come after it. Most other members build a new object on
 * each call or forward to a static helper.
 */
using System;
using System.Management;
using System.ServiceProcess;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Configurator
{
    internal class Real : T
    {
        #region Singletons
        /// <summary>
        /// These fields are static, so every instance shares them and constructing another instance
        /// replaces them.
        /// </summary>
        private static IWin32Api win32Api;
        private static IWin32Registry win32Registry;
        private static IWin32FileSystem win32FileSystem;
        private static IQuitEvent quitEvent;
        private static IQuitEvent quitRegistryEvent;
        private static IWin32Security win32Security;

        private static IThrottler throttler;
        #endregion Singletons

        #region Constructors
        public Real()
        {
            // SetWorld runs before the services below are created, so on a first construction the
            // checked getters still throw RealError until the constructor finishes.
            T.SetWorld(this);

            Privileges.AdjustGodPrivileges();
            CreateWin32Api();
            CreateWin32FileSystem();
            CreateWin32Registry();
            CreateWin32Security();

            // The quit event getters do no null check; these two fields are set here whenever an
            // instance is constructed.
            quitEvent = new Tee.VacantQuitEvent();
            quitRegistryEvent = new Tee.VacantQuitEvent();
        }
        #endregion Constructors

        #region Methods
        public override IWin32Api GetWin32Api()
        {
            CheckSingleton(win32Api);

            return win32Api;
        }

        public override IWin32FileSystem GetWin32FileSystem()
        {
            CheckSingleton(win32FileSystem);

            return win32FileSystem;
        }

        public override IWin32Registry GetWin32Registry()
        {
            CheckSingleton(win32Registry);

            return win32Registry;
        }

        public override OperatingSystem GetOsVersion()
        {
            return Environment.OSVersion;
        }

        public override IWin32PrivilegeWrapper GetWin32PrivilegeWrapper()
        {
            // A new wrapper is returned on every call, unlike the checked services.
            return new Win32PrivilegeWrapper();
        }

        public override IWin32Security GetWin32Security()
        {
            CheckSingleton(win32Security);

            return win32Security;
        }

        public override IQuitEvent GetQuitEvent()
        {
            return quitEvent;
        }

        public override IQuitEvent GetRegistryQuitEvent()
        {
            return quitRegistryEvent;
        }

        public override IAutoResetEvent CreateEvent()
        {
            // Each call returns a new event.
            return new RealAutoResetEvent();
        }

        public override void ForceUnloadHive(string keyName)
        {
            UtilityWrapper.ForceUnloadHive(keyName);
        }

        public override UInt32 OpenRegistryKey(IntPtr hKey, string lpSubKey, bool openSymbolicLink, Win32Defs.RegSAM desiredAccess, out IntPtr handle)
        {
            return UtilityWrapper.OpenRegistryKey(hKey, lpSubKey, openSymbolicLink, desiredAccess, out handle);
        }

        public override INativeKey OpenNativeKey(IntPtr key, string path, Win32Defs.RegSAM desiredAccess)
        {
            // The result of NativeKey.OpenSubKey is returned as is; RegistryHiveManifest treats a
            // null result as a missing key.
            return NativeKey.OpenSubKey(key, path, desiredAccess);
        }

        public override INativeKey CreateNativeKey(IntPtr key, string keyPath, Win32Defs.RegSAM desiredAccess)
        {
            return new NativeKey(key, keyPath, desiredAccess);
        }

        public override void MergeRegistry(INativeKey patch, INativeKey target, IHiveSieve hiveSieve, string fullPath)
        {
            RegistryMerger.Merge(patch, target, hiveSieve, fullPath);
        }

        public override IThrottler GetThrottler()
        {
            // Throws RealError until CreateThrottler has run at least once.
            CheckSingleton(throttler);

            return throttler;
        }

        public override IThrottler CreateThrottler()
        {
            // Each call replaces the shared throttler with a new NullThrottler, so later
            // GetThrottler calls return the newest one.
            throttler = new NullThrottler();
            return throttler;
        }

        public override void NukeRegistryKey(string path)
        {
            RegistryNuke.Nuke(path);
        }

        public override void NukeRegistryKey(INativeKey key, string subKey)
        {
            RegistryNuke.Nuke(key, subKey);
        }

        public override IHiveSieve CreateEmptyHiveSieve()
        {
            return new EmptyHiveSieve();
        }

        public override void NukeRegistrySubkeys(INativeKey key)
        {
            RegistryNuke.NukeSubkeys(key);
        }

        public override IBinaryStreamReader CreateBinaryStreamReader(string path)
        {
            return new RealBinaryStreamReader(path);
        }

        public override IBinaryStreamWriter CreateBinaryStreamWriter(string path, bool toAppend)
        {
            return new RealBinaryStreamWriter(path, toAppend);
        }

        public override string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }

        private static void CreateWin32Api()
        {
            win32Api = new Win32Api();
        }

        private static void CreateWin32FileSystem()
        {
            win32FileSystem = new Win32FileSystem();
        }

        private static void CreateWin32Registry()
        {
            win32Registry = new Win32Registry();
        }

        private static void CreateWin32Security()
        {
            win32Security = new Win32Security();
        }

        /// <summary>
        /// The generic parameter hides the base class name inside this method. typeof(T) is the
        /// inferred static type of the argument, for example IWin32Api for the win32Api field, and
        /// that type name appears in the error message.
        /// </summary>
        private static void CheckSingleton<T>(T singleton)
        {
            if (singleton == null)
            {
                throw new RealError(string.Format("Singleton is null ({0})", typeof(T)));
            }
        }

        public override K XmlDeserializeObject<K>(string filePath)
        {
            return XmlUtils.XmlDeserializeObject<K>(filePath);
        }

        public override IMacroExpander CreateMacroExpanderLogic(System.Collections.Generic.List<MacroExpansion> macroDictionary)
        {
            return new MacroExpanderLogic(macroDictionary);
        }

        /// <summary>
        /// A new LoadedHive is created on each call; RegistryDeltaCalculator gets its two hives
        /// here and disposes them.
        /// </summary>
        public override ILoadedHive CreateLoadedHive(string key, string path)
        {
            return new LoadedHive(key, path);
        }

        public override INativeKey CreateNativeKey(IntPtr key, string keyPath, string className, Win32Defs.RegSAM desiredAccess)
        {
            return new NativeKey(key, keyPath, className, desiredAccess);
        }

        public override ISieve CreateMachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            return new MachineAreaSieve(policy, macroExpander, sieveType);
        }

        public override ISieve CreateSieve(ImageArea imageArea, IMacroExpander macroExpander)
        {
            return new Sieve(imageArea, macroExpander);
        }

        public override RegistryHive HiveRules(string logicalPath, HiveSieveRulesType ruleType)
        {
            return HiveSieve.HiveRules(logicalPath, ruleType);
        }

        public override RegistryHive CombineRegistryPolicy(RegistryHive left, RegistryHive right)
        {
            return HiveSieve.CombineRegistryPolicy(left, right);
        }

        public override IContainer GetContainer()
        {
            return new ContainerForPolicy();
        }

        public override ISieve CombineSieves(ISieve[] sieves)
        {
            return CombinationSieve.CombineSieves(sieves);
        }
        #endregion Methods
    }
}
