/*
 * Real supplies the concrete objects behind the overridden members of Desktop.T. Sieves and sieve
 * predicates are built straight from their arguments. Most manifest operations run a
 * ManifestOperations routine that writes into a fresh ephemeral manifest, then return that
 * manifest's reader. Those ephemeral manifests come from one static, lock-guarded factory delegate
 * shared by every Real instance. SetupApi wraps setupapi.dll and newdev.dll calls and turns failed
 * results into InfParsingException or PlugNPlayException. The INF handle and device information
 * set it returns are the inputs of its later calls, so those calls follow the open or create step
 * that produced the handle.
 */
using System;
using System.Runtime.InteropServices;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Holds no instance state; the only shared data is the static factory pair at the end. Apart
    /// from CreateEphemeralManifest, each override passes its arguments to a constructor or static
    /// helper that does the work.
    /// </summary>
    public class Real : Desktop.T
    {
        public override ISieve IntersectSieves(ISieve[] sieves)
        {
            // Builds an IntersectCombinationSieve directly from the whole array, whereas
            // CombineSieves below goes through the static CombinationSieve.CombineSieves.
            return new IntersectCombinationSieve(sieves);
        }

        public override ISieve CreateComplementarySieve(ISieve sieve)
        {
            return new ComplementarySieve(sieve);
        }

        public override ISieve CreateMachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            return new MachineAreaSieve(policy, macroExpander, sieveType);
        }

        /// <summary>
        /// The ManifestOperations routine fills dst.Writer completely before dst.Reader is
        /// returned, so the caller streams a finished result; the other *ToEphemeral methods follow
        /// the same pattern.
        /// </summary>
        public override IStreamingManifest SumManifestToEphemeral(IStreamingManifest manifest, IStreamingManifest delta)
        {
            // Which storage backs the result depends on the factory SetEphemeralManifestFactory
            // last installed, or the in-memory default if none was.
            var dst = CreateEphemeralManifest();
            ManifestOperations.SumManifestDelta(dst.Writer, manifest, delta, null);
            return dst.Reader;
        }

        public override IStreamingManifest RemoveDeletedFromManifestToEphemeral(IStreamingManifest manifest, IStreamingManifest delta)
        {
            var dst = CreateEphemeralManifest();
            ManifestOperations.RemoveDeletedManifestDelta(dst.Writer, manifest, delta);
            return dst.Reader;
        }

        /// <summary>
        /// The order newer, older is passed to ManifestOperations.DeltaManifest unchanged;
        /// DeltaManifest below forwards here with the same order.
        /// </summary>
        public override IStreamingManifest DeltaManifestToEphemeral(IStreamingManifest newer, IStreamingManifest older)
        {
            var dst = CreateEphemeralManifest();
            ManifestOperations.DeltaManifest(dst.Writer, newer, older);
            return dst.Reader;
        }

        public override IStreamingManifest PruneWithLineageToEphemeral(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            var dst = CreateEphemeralManifest();
            ManifestOperations.PruneWithLineage(dst.Writer, manifest, predicate, removeRoot);
            return dst.Reader;
        }

        public override IStreamingManifest PruneFromManifestToEphemeral(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            var dst = CreateEphemeralManifest();
            ManifestOperations.PruneFromManifest(dst.Writer, manifest, prunePredicate);
            return dst.Reader;
        }

        /// <summary>
        /// The streaming forms the image molder calls, in the same shape as the *ToEphemeral ones.
        /// </summary>
        public override IStreamingManifest PruneFromManifestStreaming(IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            // The streaming form yields exactly what PruneFromManifestToEphemeral yields: the
            // reader of a new ephemeral manifest.
            return PruneFromManifestToEphemeral(manifest, prunePredicate);
        }

        public override IStreamingManifest DeltaManifest(IStreamingManifest newer, IStreamingManifest older)
        {
            // Same result as DeltaManifestToEphemeral, including argument order.
            return DeltaManifestToEphemeral(newer, older);
        }

        /// <summary>
        /// The Action&lt;ManifestNode&gt; shape taken here is the one CompleteNopEntriesToEphemeral
        /// supplies through MatchMaker.MatchNopNode.
        /// </summary>
        public override IStreamingManifest ModifyManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            var dst = CreateEphemeralManifest();
            ManifestOperations.ModifyManifest(dst.Writer, manifest, action);
            return dst.Reader;
        }

        public override IStreamingManifest ConditionalCopyNodes(IStreamingManifest manifest, IStreamingManifest copySource, ManifestOperations.NodeTestPredicate predicate)
        {
            var dst = CreateEphemeralManifest();
            ManifestOperations.ConditionalCopyNodes(dst.Writer, manifest, copySource, predicate);
            return dst.Reader;
        }

        public override IStreamingManifest CompleteNopEntriesToEphemeral(IStreamingManifest target, IStreamingManifest source)
        {
            var dst = CreateEphemeralManifest();
            // The MatchMaker is built from source once per call, and its MatchNopNode method is
            // the per-node action that ModifyManifest runs over target, so target and source play
            // different roles.
            var matchMaker = new MatchMaker(source);
            ManifestOperations.ModifyManifest(dst.Writer, target, matchMaker.MatchNopNode);

            return dst.Reader;
        }

        /// <summary>
        /// This overload takes (macroExpander, sieveType, policy), while CreateMachineAreaSieve
        /// takes the same three values as (policy, macroExpander, sieveType), so the order must be
        /// kept straight when calling.
        /// </summary>
        public override ISievePredicate CreateSievePredicate(IMacroExpander macroExpander, MachineSieveType sieveType, DesktopPolicy policy)
        {
            return new SievePredicate(macroExpander, sieveType, policy);
        }

        /// <summary>
        /// Uses the static CombinationSieve.CombineSieves factory rather than a constructor, unlike
        /// IntersectSieves.
        /// </summary>
        public override ISieve CombineSieves(ISieve[] sieves)
        {
            return CombinationSieve.CombineSieves(sieves);
        }

        public override ISieve CreateSieve(ImageArea imageArea, IMacroExpander macroExpander)
        {
            return new Sieve(imageArea, macroExpander);
        }

        public override ISieve CreateDllRedeemerSieve(IImageIngredients cvd, IImageIngredients[] previousLayers)
        {
            return new DllRedeemerSieve(cvd, previousLayers);
        }

        /// <summary>
        /// The three CreateSievePredicate overloads map one-to-one onto three SievePredicate
        /// constructors.
        /// </summary>
        public override ISievePredicate CreateSievePredicate(IMacroExpander expander, ImageArea imageArea) 
        {
            return new SievePredicate(expander, imageArea);
        }

        public override ISievePredicate CreateSievePredicate(ISieve sieve) 
        {
            return new SievePredicate(sieve);
        }

        public override ISetupApi CreateSetupApi()
        {
            return new SetupApi();
        }

        public override string ParsePlatform(string platform)
        {
            return InfParser.ParsePlatform(platform);
        }

        /// <summary>
        /// Unlike the *ToEphemeral methods, this and ConvertManifest do not call
        /// CreateEphemeralManifest here; ShortnameCleaner and ManifestUtils decide where their
        /// output lives.
        /// </summary>
        public override IStreamingManifest CleanConflictingShortNames(IStreamingManifest newManifest, IStreamingManifest oldManifest)
        {
            return ShortnameCleaner.CleanConflictingShortNames(newManifest, oldManifest);
        }

        public override IManifest ConvertManifest(IStreamingManifest manifest)
        {
            return ManifestUtils.ConvertManifest(manifest);
        }

        public override IManifest CreateManifest()
        {
            // The namespace prefix is needed because, inside Ralsalia.Common, the bare name
            // Manifest resolves to the Ralsalia.Common.Manifest namespace rather than the class.
            return new Manifest.Manifest();
        }

        /// <summary>
        /// Lazy default with a double check. The unlocked test skips the lock once a factory
        /// exists. The second test, inside the lock, keeps a racing thread from overwriting a
        /// factory that another thread installed in the meantime, possibly through
        /// SetEphemeralManifestFactory. If no factory was ever set, or null was set,
        /// MemoryEphemeralManifest.CreateEphemeralManifest becomes the factory.
        /// </summary>
        public override IEphemeralManifest CreateEphemeralManifest()
        {
            if (null == ephemeralManifestFactory)
            {
                lock (ephemeralManifestFactoryLock)
                {
                    if (null == ephemeralManifestFactory)
                    {
                        ephemeralManifestFactory = MemoryEphemeralManifest.CreateEphemeralManifest;
                    }
                }
            }

            // The delegate runs outside the lock, so concurrent callers can build manifests in
            // parallel.
            return ephemeralManifestFactory();
        }

        /// <summary>
        /// Replaces the factory for every Real instance and for all later CreateEphemeralManifest
        /// calls. Passing null makes the next CreateEphemeralManifest call reinstall the in-memory
        /// default.
        /// </summary>
        public static void SetEphemeralManifestFactory(EphemeralManifestFactory factory)
        {
            lock (ephemeralManifestFactoryLock)
            {
                ephemeralManifestFactory = factory;
            }
        }

        public override byte[] ExtractCertificateRawData(byte[] fullCertificate)
        {
            return CertificateBundleMap.ExtractCertificateRawData(fullCertificate);
        }

        /// <summary>
        /// Factory shape: no arguments, returns an IEphemeralManifest;
        /// MemoryEphemeralManifest.CreateEphemeralManifest is assigned as a method group of this
        /// shape.
        /// </summary>
        public delegate IEphemeralManifest EphemeralManifestFactory();

        /// <summary>
        /// One static lock guards the one static factory for all instances; both the lazy default
        /// and SetEphemeralManifestFactory take it.
        /// </summary>
        private static object ephemeralManifestFactoryLock = new object();

        /// <summary>
        /// Null until the first CreateEphemeralManifest call or an explicit
        /// SetEphemeralManifestFactory call.
        /// </summary>
        private static EphemeralManifestFactory ephemeralManifestFactory;
        
    }

    /// <summary>
    /// Most instance members wrap one native call each and throw when it reports failure. The
    /// static members handle device removal and re-enumeration and need no instance.
    /// </summary>
    public class SetupApi : ISetupApi
    {
        /// <summary>
        /// UInt32.MaxValue, 4294967295, the value WaitNoPendingInstallEvents compares the native
        /// result against to decide whether to read the last error.
        /// </summary>
        public const uint WAIT_FAILED = UInt32.MaxValue;
        /// <summary>
        /// Style flag a caller can pass as infStyle to OpenInfFile; nothing in this class passes it
        /// itself.
        /// </summary>
        public const uint INF_STYLE_WIN4 = 0x00000002;

        /// <summary>
        /// Handle value -1. OpenInfFile, CreateDeviceInfoList and GetDeviceListForPnpId compare
        /// against it, not IntPtr.Zero, to detect failure.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// The returned handle belongs to the caller and is released with CloseInfFile.
        /// InfParsingException is built without arguments, so Win32Exception takes its code from
        /// the last Win32 error, which SetLastError = true preserves.
        /// </summary>
        public IntPtr OpenInfFile(string fileName, IntPtr infClass, uint infStyle, out uint errorLine)
        {
            IntPtr infHandle = SetupApiDll.SetupOpenInfFileW(fileName, infClass, infStyle, out errorLine);

            if (INVALID_HANDLE_VALUE == infHandle)
                throw new InfParsingException();

            return infHandle;
        }

        public void CloseInfFile(IntPtr infHandle)
        {
            SetupApiDll.SetupCloseInfFile(infHandle);
        }

        /// <summary>
        /// Throws when no matching line exists, unlike FindNextLine, which reports the end of the
        /// section by returning false.
        /// </summary>
        public INFCONTEXT FindFirstLine(IntPtr infHandle, string section, string key)
        {
            INFCONTEXT infContext;
            if (false == SetupApiDll.SetupFindFirstLineW(infHandle, section, key, out infContext))
                throw new InfParsingException();

            return infContext;
        }

        /// <summary>
        /// Reads into a 4096-character buffer whose capacity is passed as its size. requiredSize is
        /// not read, so a field that does not fit is not retried with a larger buffer and surfaces
        /// as InfParsingException.
        /// </summary>
        public string GetStringField(ref INFCONTEXT infContext, uint fieldIndex)
        {
            uint requiredSize;
            var returnBuffer = new System.Text.StringBuilder(SetupApiDll.STRING_BUFFER_SIZE);
            if (false == SetupApiDll.SetupGetStringFieldW(ref infContext, fieldIndex, returnBuffer, (uint)returnBuffer.Capacity, out requiredSize))
                throw new InfParsingException();

            return returnBuffer.ToString();
        }

        /// <summary>
        /// Unlike the other wrappers, a failed lookup returns null rather than throwing. A
        /// classGuidString that is not a valid GUID still throws FormatException from the Guid
        /// constructor before any native call.
        /// </summary>
        public string ClassNameFromGuid(string classGuidString)
        {
            uint requireSize;

            var returnBuffer = new System.Text.StringBuilder(SetupApiDll.STRING_BUFFER_SIZE);
            Guid guid = new Guid(classGuidString);

            if (false == SetupApiDll.SetupDiClassNameFromGuidW(ref guid, returnBuffer, (uint)returnBuffer.Capacity, out requireSize))
                return null;

            return returnBuffer.ToString();
        }

        public uint GetFieldCount(ref INFCONTEXT infContext)
        {
            return SetupApiDll.SetupGetFieldCount(ref infContext);
        }

        /// <summary>
        /// Returns the native result directly, so false ends a caller's line loop; the next line's
        /// context comes back in outInfContext.
        /// </summary>
        public bool FindNextLine(ref INFCONTEXT inInfContext, out INFCONTEXT outInfContext)
        {
            return SetupApiDll.SetupFindNextLine(ref inInfContext, out outInfContext);
        }

        /// <summary>
        /// The class name buffer is fixed at 128 characters, and the same 128 is passed as its
        /// size; classGuid is filled in by reference.
        /// </summary>
        public void GetInfClass(String infPath, ref SetupApiGUID classGuid, out String className)
        {
            System.Text.StringBuilder sbClassName = new System.Text.StringBuilder(128);

            if (false == SetupApiDll.SetupDiGetINFClass(infPath, ref classGuid, sbClassName, 128, 0))
                throw new PlugNPlayException();

            className = sbClassName.ToString();
        }

        /// <summary>
        /// Creates an empty device information set for classGuid with no parent window.
        /// CreateDeviceInfo, SetDeviceRegistryProperty and CallClassInstaller take the returned
        /// handle as deviceInfoSet.
        /// </summary>
        public IntPtr CreateDeviceInfoList(ref SetupApiGUID classGuid)
        {
            IntPtr parent = IntPtr.Zero;

            IntPtr deviceInfoSet = SetupApiDll.SetupDiCreateDeviceInfoList(ref classGuid, parent);

            if (deviceInfoSet == INVALID_HANDLE_VALUE)
                throw new PlugNPlayException();

            return deviceInfoSet;
        }

        /// <summary>
        /// DICD_GENERATE_ID has SetupAPI derive a unique instance ID from deviceName.
        /// deviceInfoData is filled by the call and must come in with its cbSize set, as
        /// PopulateFirstDeviceInfo does for its own struct.
        /// </summary>
        public void CreateDeviceInfo(IntPtr deviceInfoSet, String deviceName, ref SetupApiGUID classGuid, ref SP_DEVINFO_DATA deviceInfoData)
        {
            IntPtr parent = IntPtr.Zero;

            if (false == SetupApiDll.SetupDiCreateDeviceInfo(deviceInfoSet, deviceName, ref classGuid, null, parent, SetupApiDll.DICD_GENERATE_ID, ref deviceInfoData))
                throw new PlugNPlayException();
        }

        /// <summary>
        /// The size is in bytes for UTF-16 text, so "ROOT\\X" (6 chars) gives 16. The length covers
        /// the two terminating nulls of the multi-string.
        /// </summary>
        public void SetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, String propertyBuffer)
        {
            // SPDRP_HARDWAREID stores propertyBuffer as the device's hardware ID list, sent as a
            // multi-string holding a single entry.
            if (false == SetupApiDll.SetupDiSetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, SetupApiDll.SPDRP_HARDWAREID, propertyBuffer + "\0\0", (uint)((propertyBuffer.Length + 2) * 2)))
                throw new PlugNPlayException();
        }

        /// <summary>
        /// DIF_REGISTERDEVICE asks the class installer and co-installers to register the device
        /// element that CreateDeviceInfo added to deviceInfoSet.
        /// </summary>
        public void CallClassInstaller(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData)
        {
            if (false == SetupApiDll.SetupDiCallClassInstaller(SetupApiDll.DIF_REGISTERDEVICE, deviceInfoSet, ref deviceInfoData))
                throw new PlugNPlayException();
        }

        /// <summary>
        /// Both destination buffers are null with size 0, so the name the copied INF receives is
        /// not returned, and requiredSize is received and dropped.
        /// </summary>
        public void CopyToOemInf(String infPath)
        {  
            System.Text.StringBuilder nameComponentPtr = null, destPtr = null;
            int requiredSize = 0;

            // copy inf to Windows inf folder
            if (false == SetupApiDll.SetupCopyOEMInf(infPath, null, 0, 0, destPtr, 0, out requiredSize, nameComponentPtr))
                throw new PlugNPlayException();
        }

        /// <summary>
        /// INSTALLFLAG_FORCE installs the driver from fullInfPath for devices matching hardwareId
        /// even when the current driver matches better; no parent window is used.
        /// </summary>
        public void UpdateDriverForPlugAndPlayDevices(string hardwareId, string fullInfPath)
        {
            IntPtr parent = IntPtr.Zero;  
            if (false == NewDevDll.UpdateDriverForPlugAndPlayDevices(parent, hardwareId, fullInfPath, SetupApiDll.INSTALLFLAG_FORCE, false))
                throw new PlugNPlayException();
        }

        /// <summary>
        /// Enumerates devices across all setup classes whose enumerator is pnpId and removes the
        /// first one found. Any further matches stay in place. Each failing step throws
        /// PlugNPlayException naming that step.
        /// </summary>
        public static void RemovePnpDevice(String pnpId)
        {
            var deviceList = GetDeviceListForPnpId(pnpId);

            // get device info out of deviceList
            SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
            PopulateFirstDeviceInfo(ref devInfoData, deviceList);

            RemoveDevice(deviceList, ref devInfoData);
        }

        private static void RemoveDevice(IntPtr deviceList, ref SP_DEVINFO_DATA devInfoData)
        {
            if (false == SetupApiDll.SetupDiRemoveDevice(deviceList, ref devInfoData))
            {
                throw new PlugNPlayException("SetupDiRemoveDevice");
            }
        }

        /// <summary>
        /// cbSize must hold the struct's marshaled size before SetupDiEnumDeviceInfo accepts it.
        /// Index 0 picks the first member, and an empty set makes the call fail, which throws.
        /// </summary>
        private static void PopulateFirstDeviceInfo(ref SP_DEVINFO_DATA devInfoData, IntPtr deviceList)
        {
            devInfoData.cbSize = Marshal.SizeOf(devInfoData);

            // get first device in list
            var deviceIndex = 0;

            if (false == SetupApiDll.SetupDiEnumDeviceInfo(deviceList, (uint)deviceIndex, ref devInfoData))
            {
                throw new PlugNPlayException("SetupDiEnumDeviceInfo");
            }
        }

        /// <summary>
        /// pnpId is passed as the Enumerator argument with no class GUID, and DIGCF_ALLCLASSES
        /// widens the search to every setup class.
        /// </summary>
        private static IntPtr GetDeviceListForPnpId(String pnpId)
        {
            // get system device information
            IntPtr deviceList = SetupApiDll.SetupDiGetClassDevs(IntPtr.Zero, pnpId, IntPtr.Zero, SetupApiDll.DIGCF_ALLCLASSES);
            if (deviceList == INVALID_HANDLE_VALUE)
            {
                throw new PlugNPlayException(String.Format("SetupDiGetClassDevs {0}", pnpId));
            }

            return deviceList; 
        }

        /// <summary>
        /// Class GUIDs kept as brace-wrapped strings, a form the Guid constructor in
        /// ClassNameFromGuid accepts; nothing in this class reads the list.
        /// </summary>
        public static readonly String[] bootCriticalClassGuids = new String[] {
            "{36fc9e60-c465-11cf-8056-444553540000}",
            "{4d36e965-e325-11ce-bfc1-08002be10318}",
            "{4d36e966-e325-11ce-bfc1-08002be10318}",
            "{4d36e967-e325-11ce-bfc1-08002be10318}",
            "{4d36e969-e325-11ce-bfc1-08002be10318}",
            "{4d36e96a-e325-11ce-bfc1-08002be10318}",
            "{4d36e96b-e325-11ce-bfc1-08002be10318}",
            "{4d36e96f-e325-11ce-bfc1-08002be10318}",
            "{4d36e977-e325-11ce-bfc1-08002be10318}",
            "{4d36e978-e325-11ce-bfc1-08002be10318}",
            "{4d36e97b-e325-11ce-bfc1-08002be10318}",
            "{4d36e97d-e325-11ce-bfc1-08002be10318}",
            "{4d36e980-e325-11ce-bfc1-08002be10318}",
            "{50127dc3-0f36-415e-a6cc-4cb3be910b65}",
            "{533c5b84-ec70-11d2-9505-00c04f79deaf}",
            "{6bdd1fc1-810f-11d0-bec7-08002be2092f}",
            "{71a27cdd-812a-11d0-bec7-08002be2092f}",
            "{72631e54-78a4-11d0-bcf7-00aa00b7b32a}",
            "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}",
            "{9da2b80f-f89f-4a49-a5c2-511b085b9e8a}",
            "{a0a588a4-c46f-4b37-b7ea-c82fe89870c6}",
            "{d48179be-ec20-11d1-b6b8-00c04fa372a7}",
            "{d94ee5d8-d189-4994-83d2-f68d7d41b0e6}",
            "{f2e7dd72-6468-4e36-b6f1-6488f42c1b52}"
        };

        /// <summary>
        /// INF key names, from the architecture-decorated forms down to the plain one; nothing in
        /// this class reads them.
        /// </summary>
        public static readonly String[] CatalogKeyNames = new String[] {
            "CatalogFile.NTx86",
            "CatalogFile.NTAMD64",
            "CatalogFile.NTia64",
            "CatalogFile.NT",
            "CatalogFile"
        };

        /// <summary>
        /// Every entry point here and in NewDevDll uses CharSet.Unicode and SetLastError = true.
        /// Win32Exception-derived exceptions built right after a failure therefore pick up the
        /// native error code.
        /// </summary>
        private static class SetupApiDll
        {
            /// <summary>
            /// Character capacity of the buffers in GetStringField and ClassNameFromGuid.
            /// </summary>
            public const int STRING_BUFFER_SIZE = 4096;
            public const int DICD_GENERATE_ID = 0x00000001;
            public const uint SPDRP_HARDWAREID = 0x00000001;
            public const uint DIF_REGISTERDEVICE = 0x00000019;
            public const uint INSTALLFLAG_FORCE = 0x00000001;
            public const int DIGCF_ALLCLASSES = 0x00000004;

            [DllImport("setupapi.dll", EntryPoint = "SetupOpenInfFileW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr SetupOpenInfFileW(string fileName, IntPtr infClass, uint infStyle, out uint errorLine);

            [DllImport("setupapi.dll", EntryPoint = "SetupCloseInfFile", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern void SetupCloseInfFile(IntPtr infHandle);

            [DllImport("setupapi.dll", EntryPoint = "SetupFindFirstLineW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupFindFirstLineW(IntPtr infHandle, string section, string key, out INFCONTEXT infContext);
            
            [DllImport("setupapi.dll", EntryPoint = "SetupGetStringFieldW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupGetStringFieldW(ref INFCONTEXT context, uint fieldIndex, System.Text.StringBuilder returnBuffer, uint returnBufferSize, out uint requiredSize);

            [DllImport("setupapi.dll", EntryPoint = "SetupGetFieldCount", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern uint SetupGetFieldCount(ref INFCONTEXT context);

            [DllImport("setupapi.dll", EntryPoint = "SetupFindNextLine", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupFindNextLine(ref INFCONTEXT contextIn, out INFCONTEXT contextOut);

            [DllImport("setupapi.dll", EntryPoint = "SetupDiClassNameFromGuidW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiClassNameFromGuidW(ref Guid classGuid, System.Text.StringBuilder className, uint classNameSize, out uint RequiredSize);

            // The SetupDiGetINFClass function retrieves the setup class GUID and description associated with the specified INF file.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetINFClass", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiGetINFClass(string infName, ref SetupApiGUID classGuid, System.Text.StringBuilder className, int classNameSize, int requiredSize);

            // The SetupDiCreateDeviceInfoList function creates an empty device information set and optionally associates the set with a setup class and a top-level window.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiCreateDeviceInfoList", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr SetupDiCreateDeviceInfoList(ref SetupApiGUID classGuid, IntPtr hwndParent);

            // The SetupDiCreateDeviceInfo function creates a new device information element and adds it as a new member to the specified device information set.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiCreateDeviceInfo", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiCreateDeviceInfo(IntPtr deviceInfoSet, String deviceName, ref SetupApiGUID classGuid, String deviceDescription, IntPtr hwndParent, int creationFlags, ref SP_DEVINFO_DATA deviceInfoData);

            // The SetupDiSetDeviceRegistryProperty function sets a device property or clears the property from the registry.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiSetDeviceRegistryProperty", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiSetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, String propertyBuffer, uint propertyBufferSize);

            // The SetupDiCallClassInstaller function calls the appropriate class installer, and any registered co-installers, with the specified installation request (DIF code).
            [DllImport("setupapi.dll", EntryPoint = "SetupDiCallClassInstaller", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

            [DllImport("setupapi.dll", EntryPoint = "SetupCopyOEMInf", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupCopyOEMInf(String SourceInfFileName, String OEMSourceMediaLocation, int OEMSourceMediaType, int CopyStyle, System.Text.StringBuilder DestinationInfFileName, int DestinationInfFileNameSize, out int RequiredSize, System.Text.StringBuilder DestinationInfFileNameComponent);

            // The SetupDiRemoveDevice function remove the specified PnP device is removed from the system.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiRemoveDevice", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiRemoveDevice(
                IntPtr DeviceInfoSet,
                ref SP_DEVINFO_DATA DeviceInfoData);

            // The SetupDiEnumDeviceInfo function returns a SP_DEVINFO_DATA structure that specifies a device information element in a device information set.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool SetupDiEnumDeviceInfo(
                IntPtr DeviceInfoSet,
                uint MemberIndex,
                ref SP_DEVINFO_DATA DeviceInfoData);
            
            // The SetupDiGetClassDevs function returns a handle to a device information set that contains requested device information elements for a local computer.
            [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr SetupDiGetClassDevs(
                IntPtr ClassGuid,
                String Enumerator,
                IntPtr hwndParent,
                int Flags);

            // The CM_Reenumerate_DevNode_Ex function directs PnP to enumerate comp_id devices.
            [DllImport("setupapi.dll", EntryPoint = "CM_Reenumerate_DevNode_Ex", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int CM_Reenumerate_DevNode_Ex(
                uint devInst,
                uint ulFlags,
                uint hMachine);

            // The CM_Locate_DevNode_Ex function obtains the specified device instances.
            [DllImport("setupapi.dll", EntryPoint = "CM_Locate_DevNode_Ex", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int CM_Locate_DevNode_Ex(
                out uint devInst,
                uint pDeviceID,
                uint ulFlags,
                uint Machine);

            // The CMP_WaitNoPendingInstallEvents function waits for pending Plug and Play (PnP) installation events to be completed before returning to the caller.
            [DllImport("setupapi.dll", EntryPoint = "CMP_WaitNoPendingInstallEvents", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern uint CMP_WaitNoPendingInstallEvents(
                uint dwTimeout);
        }

        /// <summary>
        /// Holds the single newdev.dll import used by UpdateDriverForPlugAndPlayDevices.
        /// </summary>
        private static class NewDevDll
        {
            [DllImport("newdev.dll", EntryPoint = "UpdateDriverForPlugAndPlayDevices", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool UpdateDriverForPlugAndPlayDevices(
                IntPtr hwndParent,
                String hardwareId,
                String fullInfPath,
                uint installFlags,
                bool rebootRequired);
        }

        /// <summary>
        /// InfParsingException declares no constructors, so only the parameterless one exists and
        /// its code comes from the last Win32 error; PlugNPlayException also accepts a message
        /// naming the failing call.
        /// </summary>
        public class InfParsingException : System.ComponentModel.Win32Exception { }
        public class PlugNPlayException : System.ComponentModel.Win32Exception 
        {
            public PlugNPlayException() : base() { }
            public PlugNPlayException(String msg) : base(msg) { }
        }

        /// <summary>
        /// Locates the root device node by passing a null device ID as 0, re-enumerates it
        /// synchronously, then waits for pending installs. Nonzero results from the first two steps
        /// throw Win32Exception carrying that result. The wait result is only logged, so a timeout
        /// does not throw.
        /// </summary>
        public static void ReenumeratePnpDevices(int waitTimeoutMs)
        {
            logger.TraceFormat("Calling CM_Locate_DevNode_Ex");

            uint devInst;
            int lastError = SetupApiDll.CM_Locate_DevNode_Ex(out devInst, 0, 0, 0);

            if (lastError != 0)
            {
                throw new System.ComponentModel.Win32Exception(lastError, "CM_Locate_DevNode_Ex");
            }

            logger.TraceFormat("Calling CM_Reenumerate_DevNode_Ex");

            lastError = SetupApiDll.CM_Reenumerate_DevNode_Ex(devInst, 1 /* CM_REENUMERATE_SYNCHRONOUS */, 0);

            if (lastError != 0)
            {
                throw new System.ComponentModel.Win32Exception(lastError, "CM_Reenumerate_DevNode_Ex");
            }

            logger.TraceFormat("Calling CMP_WaitNoPendingInstallEvents");

            int lastErrorReturn;
            // The cast turns a negative timeout into a large unsigned one; -1 becomes 4294967295.
            uint returnValue = WaitNoPendingInstallEvents((uint)waitTimeoutMs, out lastErrorReturn);

            logger.DebugFormat("CMP_WaitNoPendingInstallEvents result: {0} last error: {1}", returnValue, lastErrorReturn);
        }

        /// <summary>
        /// lastError stays 0 unless the result equals WAIT_FAILED, and is read right after the
        /// native call, before another call can replace it.
        /// </summary>
        public static uint WaitNoPendingInstallEvents(uint waitTimeoutMs, out int lastError)
        {
            lastError = 0;

            uint result = SetupApiDll.CMP_WaitNoPendingInstallEvents(waitTimeoutMs);

            if (result == SetupApi.WAIT_FAILED)
            {
                lastError = Marshal.GetLastWin32Error();
            }

            return result;
        }

        /// <summary>
        /// Named after SetupApiDll, but ReenumeratePnpDevices is what writes to it.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SetupApiDll));
    }
}
