/*
 * Supplies the concrete Windows-backed implementations behind the overridable factory and accessor
 * methods of its base class, so that callers get file, registry, manifest, VSS, process, threading
 * and WCF services through one object. Long-lived objects live in static fields. One of the
 * Create...Singletons methods fills a chosen subset of them, and Get accessors guarded by
 * CheckSingleton throw RealError when their field was never filled, while unguarded accessors such
 * as GetDesktopService simply return whatever is stored, null included. Stateful helpers follow a
 * Create/Get pair: Create builds and stores an instance and Get later returns that same stored
 * instance. Most other members either build a fresh object per call or forward to a static helper,
 * and many manifest transforms run an operation into a new ephemeral manifest's Writer and return
 * its Reader. The constructor must run before anything else, because it alone sets win32Api,
 * quitEvent and random.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Search.Interop;
using System.Text;
using System.ServiceProcess;
using System.Management;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.ServiceModel;
using System.Reflection;
using System.Security.Principal;
using System.DirectoryServices;
using System.Management.Instrumentation;
using System.Threading;

using log4net;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.DesktopConfiguration;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.ConfigEnvironments;

using Ralsalia.Desktop.Tee;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.Win32Defs;
using static Ralsalia.Desktop.Common.EventCodes;
using Ralsalia.Desktop.Notification;
using Synchronizer = Ralsalia.Desktop.Common.Synchronizer;

namespace Ralsalia.Desktop.Service
{
    public class Real : T
    {
        /// <summary>
        /// The three WCF hosts are opened by CreateWcfHosts. Keeping them in static fields keeps
        /// them reachable for as long as the class is loaded, and nothing in this class closes
        /// them.
        /// </summary>
        static ServiceHost timeMachineHost;
        static ServiceHost tellerHost;
        static ServiceHost cocatoGateHost;
        /// <summary>
        /// Filled by CreateSingletons and CreateShimmySingletons only; GetPathLore throws RealError
        /// after the QA, scanning or app-stack sets.
        /// </summary>
        static IPathLore pathLore;
        /// <summary>
        /// Set by CreateSingletons, CreateSingletonsForQA and CreateSingltonsForScanning.
        /// CreateVssFileSystem() and CreateHybridFileSystem read this field directly, so without
        /// one of those sets they pass null on to the new object.
        /// </summary>
        static INativeFileOpener nativeFileOpener;
        /// <summary>
        /// One SimpleFileSystem object serves as both the IFileOpener and the IFileCreator handed
        /// out below, and it also backs the file-based manifest writers.
        /// </summary>
        static SimpleFileSystem simpleFileSystem;

        /// <summary>
        /// Assigned only in the constructor, unlike every other service field, so it exists as soon
        /// as a Real has been built.
        /// </summary>
        static IWin32Api win32Api;

        /// <summary>
        /// Only CreateSingletons and CreateSingletonsForQA create this; GetDosPath dereferences it
        /// without a guard and throws NullReferenceException under any other set.
        /// </summary>
        static DosDrives dosDrives;

        static IWin32FileSystem win32FileSystem;
        static IManifestCache manifestCache;
        static IWin32Registry win32Registry;
        static IVssSnapshot vssSnapshot;
        /// <summary>
        /// The shared volatile configuration always uses the "software" prefix;
        /// CreateVolatileConfiguration builds separate, unstored instances for other prefixes.
        /// </summary>
        static IVolatileConfiguration volatileConfiguration;
        /// <summary>
        /// Read directly by CreateUploadOperationStrategy and through the guarded GetConfiguration
        /// by GetServerAddress; it is created in CreateBasicSingletons, so every singleton set
        /// provides it.
        /// </summary>
        static IConfiguration configuration;
        static IWin32Security win32Security;

        /// <summary>
        /// Both notifiers are created only by CreateSingletons: notifier comes from
        /// Publisher.CreateNotifier, while safeNotifier is a separate ThreadSafeNotifier object.
        /// </summary>
        static INotifier safeNotifier;
        static INotifier notifier;

        /// <summary>
        /// CreateBasicObjectForAppStack creates only the local logger, so after that set
        /// GetEventLogger throws while GetLocalEventLogger succeeds.
        /// </summary>
        static IEventLogger serviceEventLogger;
        static IEventLogger localEventLogger;

        static IFoulSnitch foulSnitch;

        /// <summary>
        /// Set by CreateAgent or replaced wholesale by SetAgent. GetAgent rejects null with
        /// RealError, while UnsafeGetAgent hands back null to callers that can cope with it.
        /// </summary>
        static Ralsalia.Agent.IAgent theAgent;
        static IContainer theContainer;

        /// <summary>
        /// The molder fields below are each assigned only by their matching Create method. Their
        /// Get methods carry no guard, so calling a Get before its Create returns null.
        /// </summary>
        static IUploadManifestMolder theUploadManifestMolder;
        static IRestoreManifestMolder theRestoreManifestMolder;
        static IDownloadImageManifestMolder theDownloadImageManifestMolder;
        static IMigrationManifestMolder theMigrationManifestMolder;
        static IDriverLibraryManifestMolder theDriverLibraryManifestMolder;

        static ILocalManifestMolder localManifestMolder;
        static IManifestCatalog manifestCatalog;

        /// <summary>
        /// Created by CreateSingletons; GetOfflineFileMap guards it, so that accessor works only
        /// after the full service set.
        /// </summary>
        static IOfflineFileMap offlineFileMap;
        /// <summary>
        /// Used only by DeliverOfflineFile, which guards it before calling Deliver.
        /// </summary>
        static OfflineDelivery offlineDelivery;

        static IDesktopService desktopService;
        static ISteadyState theSteadyState;
        static IInjector injector;
        static IModificationMailbox modificationMailbox;
        static IThrottler throttler;
        static IMarquee marquee;
        static IMotionDetector motionDetector;
        static IPstLore pstLore;

        /// <summary>
        /// quitEvent is made once per constructor call and drives every RunTillQuit variant.
        /// quitRegistryEvent is rebuilt by each CreateBasicSingletons call and by
        /// ResetQuitRegistryEvent.
        /// </summary>
        static IQuitEvent quitEvent;
        static IQuitEvent quitRegistryEvent;

        static RegistryPrep theRegistryPrep;
        static FileCoronation fileCoronation;

        /// <summary>
        /// Seeded once in the constructor and shared by every Random() call, so successive calls
        /// continue one sequence instead of restarting it.
        /// </summary>
        static Random random;

        /// <summary>
        /// Built with a null argument by CreateSingletons and CreateSingltonsForScanning.
        /// CreateAgent subscribes to its event, so one of those sets must run before CreateAgent or
        /// that call throws NullReferenceException.
        /// </summary>
        static ReceptiveLocalFilesCache agentLocalFilesCache;
        /// <summary>
        /// Computed once by CreateSingletons and returned unchanged by GetSystemBase64EfsHash;
        /// under the other singleton sets it stays null.
        /// </summary>
        static string systemBase64EfsHash;
        static AutoCvdCreation autoCvdCreation;
        static WebAccessActivation webAccessActivation;
        static IWMIFixer wmiFixer;
        static IVerisimilitude verisimilitude;
        static IDeltaMCRepellant deltaMCRepellant;
        static IConnecteur connecteur;
        static IDesktopStatistics desktopStatistics;
        static IPersistentVssSolidifier persistentVssSolidifier;
        /// <summary>
        /// Assigned only by CreateLicenseBoard; GetCachedWindowsLicenseStatus guards it with
        /// CheckSingleton before reading the cached status.
        /// </summary>
        static LicenseBoard licenseBoard;
        static IBranchReflectorAnomalyMonitor brAnomalyMonitor;

        /// <summary>
        /// Unlike the static holders around it, this is a public instance field. Its value belongs
        /// to the particular Real object on which CreateStenographer ran, and another Real instance
        /// would not see it.
        /// </summary>
        public IStenographer theStenographer;
        static IMetaDataDisseminator metaDataDisseminator;
        static IFutureSystem futureSystem;
        static ISignatureMap signatureMap;

        /// <summary>
        /// Because the fields assigned here are static, each new Real replaces the shared win32Api,
        /// quitEvent and random for every user of the class. Threads still holding the old
        /// quitEvent keep waiting on the old object.
        /// </summary>
        public Real()
        {
            // Runs first, before any service field is assigned by this constructor.
            T.SetWorld(this);
            win32Api = new Win32Api();
            quitEvent = new QuitEvent();
            // Runs before any singleton set exists, so the objects built later are created after
            // this call has completed.
            Privileges.AdjustGodPrivileges();
            random = new Random();
        }

        /// <summary>
        /// Builds the smallest service set: a local logger, the basic Win32 and configuration
        /// wrappers, the foul snitch, and the driver announcements. It creates no service event
        /// logger, path lore or notifiers, so the guarded accessors for those throw after this set.
        /// </summary>
        protected static void CreateBasicObjectForAppStack()
        {
            localEventLogger = new LocalEventLogger();
            // The basic singletons must exist before the driver handshake calls, which is the same
            // order CreateSingletons uses.
            CreateBasicSingletons();
            foulSnitch = new FoulSnitch();
            DriverHandshake.AnnounceServiceStarted();
            DriverHandshake.AnnouncePrimaryPid();
            DriverHandshake.AnnounceLsassPid();
            // Only this set calls StopHintScan; CreateSingletons announces the same three items
            // but does not stop the hint scan.
            DriverHandshake.StopHintScan();
        }

        /// <summary>
        /// Creates just the objects needed for scanning and does not call CreateBasicSingletons or
        /// create any logger. GetWin32FileSystem, GetConfiguration and the logger accessors
        /// therefore throw unless another set has already filled those fields.
        /// </summary>
        protected static void CreateSingltonsForScanning()
        {
            desktopStatistics = new DesktopStatistics();
            nativeFileOpener = new NativeFileOpener();
            pstLore = new PstLore();
            simpleFileSystem = new SimpleFileSystem();
            // Configuration is created before the local files cache and the signature map,
            // matching the relative order in CreateSingletons.
            CreateConfigration();
            agentLocalFilesCache = new ReceptiveLocalFilesCache(null);
            signatureMap = new SignatureMap();
            injector = new Injector();
        }

        /// <summary>
        /// The full service set. Every field it touches is overwritten on each call, including the
        /// fields that CreateBasicSingletons rebuilds.
        /// </summary>
        public static void CreateSingletons()
        {
            // Both event loggers are created before CreateBasicSingletons, so logging objects
            // exist before any of the other wrappers are built.
            localEventLogger = new LocalEventLogger();
            serviceEventLogger = new ServiceEventLogger();
            CreateBasicSingletons();
            foulSnitch = new FoulSnitch();
            // Announces the service start and the process identifiers to the driver only after the
            // basic Win32 and registry wrappers exist.
            DriverHandshake.AnnounceServiceStarted();
            DriverHandshake.AnnouncePrimaryPid();
            DriverHandshake.AnnounceLsassPid();
            pathLore = new PathLore();
            desktopStatistics = new DesktopStatistics();
            dosDrives = new DosDrives();
            marquee = new Marquee();
            brAnomalyMonitor = new BranchReflectorAnomalyMonitor();
            // Safe-mode detection happens once, here; the chosen snapshot implementation stays in
            // place unless SetVssSnapshotReplacement swaps it.
            vssSnapshot = CreateVssSnapshotSingleton();
            notifier = Publisher.CreateNotifier();
            safeNotifier = new ThreadSafeNotifier();
            nativeFileOpener = new NativeFileOpener();
            simpleFileSystem = new SimpleFileSystem();
            offlineDelivery = new OfflineDelivery();
            injector = new Injector();
            pstLore = new PstLore();
            manifestCache = new ManifestCache();
            fileCoronation = new FileCoronation();
            metaDataDisseminator = new MetaDataDisseminator();
            offlineFileMap = new OfflineFileMap();
            // The WCF hosts are opened before configuration and the remaining objects are created.
            // An exception from any Open stops this method at that point and leaves every later
            // field, such as agentLocalFilesCache and signatureMap, unassigned.
            CreateWcfHosts();
            CreateConfigration();
            agentLocalFilesCache = new ReceptiveLocalFilesCache(null);
            // Computed eagerly once, so later GetSystemBase64EfsHash calls do no further work.
            systemBase64EfsHash = SystemEfsInit.GetBase64HashForSystem();
            autoCvdCreation = new AutoCvdCreation();
            webAccessActivation = new WebAccessActivation();
            signatureMap = new SignatureMap();
            wmiFixer = new WMIFixer();
            verisimilitude = new Verisimilitude();
            deltaMCRepellant = new DeltaMCRepellant();
        }

        /// <summary>
        /// Picks the VSS implementation from the boot mode: WindowsSafeMode.IsSafeMode() returning
        /// true yields the WinPE alloy variant, and otherwise the normal VssSnapshot is used.
        /// </summary>
        static IVssSnapshot CreateVssSnapshotSingleton()
        {
            if (WindowsSafeMode.IsSafeMode())
            {
                return new WinPE.VssSnapshotAlloy();
            }
            return new VssSnapshot();
        }

        /// <summary>
        /// Thin wrapper so that both CreateSingletons and CreateSingltonsForScanning create
        /// configuration through a single call.
        /// </summary>
        static void CreateConfigration()
        {
            RealConfiguration.CreateConfiguration();
        }

        /// <summary>
        /// Each ServiceHost is constructed from the service type alone, with no base addresses, so
        /// its endpoints come from the application's WCF configuration. The hosts are opened one
        /// after another, and a failure leaves the hosts already opened running.
        /// </summary>
        static void CreateWcfHosts()
        {
            timeMachineHost = new ServiceHost(typeof(TimeMachine));
            timeMachineHost.Open();
            tellerHost = new ServiceHost(typeof(Teller));
            tellerHost.Open();
            cocatoGateHost = new ServiceHost(typeof(CocatoGate));
            cocatoGateHost.Open();
        }

        /// <summary>
        /// A reduced set that adds a NullThrottler in place of the real Throttler, plus path lore
        /// and marquee. Outside CreateThrottler, this is the only place that fills the throttler
        /// field.
        /// </summary>
        public static void CreateShimmySingletons()
        {
            localEventLogger = new LocalEventLogger();
            serviceEventLogger = new ServiceEventLogger();
            CreateBasicSingletons();
            throttler = new NullThrottler();
            pathLore = new PathLore();
            marquee = new Marquee();
        }

        /// <summary>
        /// QA set: loggers, the basic wrappers and the three file-system objects, without
        /// notifiers, the WCF hosts or configuration-derived caches.
        /// </summary>
        public static void CreateSingletonsForQA()
        {
            localEventLogger = new LocalEventLogger();
            serviceEventLogger = new ServiceEventLogger();
            CreateBasicSingletons();
            nativeFileOpener = new NativeFileOpener();
            simpleFileSystem = new SimpleFileSystem();
            dosDrives = new DosDrives();
        }

        /// <summary>
        /// Shared by every singleton set except CreateSingltonsForScanning. Each call replaces
        /// quitRegistryEvent, so a reference obtained earlier from GetRegistryQuitEvent no longer
        /// matches the current one.
        /// </summary>
        public static void CreateBasicSingletons()
        {
            quitRegistryEvent = new QuitEvent();
            QaShutdownEvent.Initialize();
            win32FileSystem = new Win32FileSystem();
            win32Registry = new Win32Registry();
            win32Security = new Win32Security();
            volatileConfiguration = new VolatileConfiguration("software");
            configuration = new Configuration();
        }

        /// <summary>
        /// Instance entry point that forwards to the static full set, so callers holding only the
        /// base type can build it.
        /// </summary>
        public override void CreateDesktopServiceSingletons()
        {
            CreateSingletons();
        }

        /// <summary>
        /// The only place desktopService is assigned. GetDesktopService and the External branch of
        /// SupplyCredentials both depend on this having run.
        /// </summary>
        public static void CreateDesktopService()
        {
            desktopService = new DesktopService();
        }

        public override INotifierThread CreateNotifierThread()
        {
            return new NotifierThread();
        }

        /// <summary>
        /// Guarded accessors like this one throw RealError through CheckSingleton instead of
        /// returning null, so a missing initialization step fails at the point of access.
        /// </summary>
        public override IEventLogger GetEventLogger()
        {
            CheckSingleton<IEventLogger>(serviceEventLogger);
            return serviceEventLogger;
        }

        public override IEventLogger GetLocalEventLogger()
        {
            CheckSingleton<IEventLogger>(localEventLogger);
            return localEventLogger;
        }

        /// <summary>
        /// win32Api is set in the constructor, so this guard can fail only if no Real was ever
        /// constructed.
        /// </summary>
        public override IWin32Api GetWin32Api()
        {
            CheckSingleton<IWin32Api>(win32Api);
            return win32Api;
        }

        public override INativeFileOpener GetNativeFileOpener()
        {
            CheckSingleton<INativeFileOpener>(nativeFileOpener);
            return nativeFileOpener;
        }
        /// <summary>
        /// Returns a fresh opener on every call; it is not stored and is separate from the shared
        /// nativeFileOpener.
        /// </summary>
        public override INativeFileOpener CreateNativeFileOpenerForSignatures()
        {
            return new NativeFileOpenerForSignatures();
        }

        public override IArchivist CreateArchivist()
        {
            return new Archivist();
        }

        /// <summary>
        /// Builds the skeleton file creator with a per-path predicate that ignores its path
        /// argument. For example, setInPlaceMeta = true makes every path report true, so the
        /// creator treats all files alike.
        /// </summary>
        public override ISkeletonFileCreator CreateSkeletonFileCreator(
            IPathTranslator pathTranslator, ThrottlingOptions throttling, FileSystemId id,
            bool setInPlaceMeta, bool shouldDisseminate, IManifest manifest, SecurityIdentifier futureMachineSid)
        {
            InPlaceMetaDataPredicate inPlaceMetaDataChecker = fullPath => setInPlaceMeta;
            return new SkeletonFileCreator(
                pathTranslator, throttling, id, inPlaceMetaDataChecker, shouldDisseminate, manifest, futureMachineSid);
        }

        /// <summary>
        /// Same as the overload above, but shouldDisseminate is fixed to true and the prefetch
        /// manifest takes the place of the general manifest.
        /// </summary>
        public override ISkeletonFileCreator CreateSkeletonFileCreator(
            IPathTranslator pathTranslator, ThrottlingOptions throttling, FileSystemId id,
            bool setInPlaceMeta, IManifest prefetchManifest, SecurityIdentifier futureMachineSid)
        {
            InPlaceMetaDataPredicate inPlaceMetaDataChecker = fullPath => setInPlaceMeta;
            return new SkeletonFileCreator(
                pathTranslator, throttling, id, inPlaceMetaDataChecker, true, prefetchManifest, futureMachineSid);
        }

        public override IFileCreator CreateStreamingFileCreator(ThrottlingOptions throttling, IManifest manifest)
        {
            return new StreamingFileCreator(throttling, manifest);
        }

        public override bool ShouldEncryptFile(ManifestNode node)
        {
            return EfsUtils.IsEncryptedNode(node);
        }

        public override IWin32FileSystem GetWin32FileSystem()
        {
            CheckSingleton<IWin32FileSystem>(win32FileSystem);
            return win32FileSystem;
        }

        public override IWin32Registry GetWin32Registry()
        {
            CheckSingleton<IWin32Registry>(win32Registry);
            return win32Registry;
        }

        public override IWin32Security GetWin32Security()
        {
            CheckSingleton<IWin32Security>(win32Security);
            return win32Security;
        }

        public override IVolatileConfiguration GetVolatileConfiguration()
        {
            CheckSingleton<IVolatileConfiguration>(volatileConfiguration);
            return volatileConfiguration;
        }

        /// <summary>
        /// Each call builds a new, unstored configuration for the given prefix; it does not touch
        /// the shared "software" instance that GetVolatileConfiguration returns.
        /// </summary>
        public override IVolatileConfiguration CreateVolatileConfiguration(string prefix)
        {
            return new VolatileConfiguration(prefix);
        }

        public override IConfiguration GetConfiguration()
        {
            CheckSingleton<IConfiguration>(configuration);
            return configuration;
        }

        public override INotifier GetSafeNotifier()
        {
            CheckSingleton<INotifier>(safeNotifier);
            return safeNotifier;
        }

        public override INotifier GetNotifier()
        {
            CheckSingleton<INotifier>(notifier);
            return notifier;
        }

        public override IVssSnapshot GetVssSnapshot()
        {
            CheckSingleton<IVssSnapshot>(vssSnapshot);
            return vssSnapshot;
        }

        /// <summary>
        /// Swaps in a different snapshot implementation and returns the previous one, so a caller
        /// can restore it later. For example, passing a substitute returns the real VssSnapshot,
        /// and passing that value back reinstates it. The new value bypasses safe-mode selection.
        /// </summary>
        public static IVssSnapshot SetVssSnapshotReplacement(IVssSnapshot newVssSnapshot)
        {
            IVssSnapshot tmp = vssSnapshot;
            vssSnapshot = newVssSnapshot;
            return tmp;
        }

        public override IBeeKeeper CreateBeeKeeper()
        {
            return new BeeKeeper();
        }

        public override IStagingArea CreateStreamingDownloadArea(bool targetInStaging)
        {
            return new StreamingDownloadArea(targetInStaging);
        }

        /// <summary>
        /// Unguarded: returns null until CreateDesktopService has run.
        /// </summary>
        public override IDesktopService GetDesktopService()
        {
            return desktopService;
        }

        public override IStagingDownloadArea CreateStagingDownloadArea(
            ISkeletonFileCreator fileCreator,
            bool shouldDisseminate,
            IManifest prefetchManifest,
            IManifest streamingManifest,
            ICertificateStore certificateStore)
        {
            return new StagingDownloadArea(
                fileCreator, shouldDisseminate, prefetchManifest, streamingManifest, certificateStore);
        }

        public override IStagingDownloadArea CreateStagingDownloadArea(
            ISkeletonFileCreator fileCreator,
            bool shouldDisseminate,
            ImageInfo imageInfo,
            IManifest prefetchManifest,
            IManifest streamingManifest,
            ICertificateStore certificateStore)
        {
            return new StagingDownloadArea(
                fileCreator, shouldDisseminate, imageInfo, prefetchManifest, streamingManifest, certificateStore);
        }

        public override IUserProfileLore CreateUserProfileLore(UserProfileLoreType loreType)
        {
            return new UserProfileLore(loreType);
        }

        /// <summary>
        /// Uses the shared nativeFileOpener field, so the result depends on which singleton set
        /// ran; the next overload lets the caller supply the opener instead.
        /// </summary>
        public override IVssFileSystem CreateVssFileSystem()
        {
            return new VssFileSystem(nativeFileOpener);
        }

        /// <summary>
        /// The parameter shadows the static field of the same name, so this overload always uses
        /// the caller's opener.
        /// </summary>
        public override IVssFileSystem CreateVssFileSystem(INativeFileOpener nativeFileOpener)
        {
            return new VssFileSystem(nativeFileOpener);
        }

        public override IVssFileSystem CreateNoJunctionVssFileSystem(IStreamingManifest localManifest)
        {
            return new NoJunctionVssFileSystem(localManifest);
        }

        public override IDiskGlancer CreateDiskGlancer(IProgressToken progressToken)
        {
            return new DiskGlancer(progressToken);
        }

        public override IContainerCharacteristicsFetcher CreateContainerCharacteristicsFetcher()
        {
            return new ContainerCharacteristicsFetcher();
        }

        public override string GetAppConfigString(string key)
        {
            return RealConfiguration.GetConfigString(key);
        }

        public override string GetLocalConfigString(string key)
        {
            return RealConfiguration.GetLocalConfigString(key);
        }

        public override ISafeQueue<Action> CreateActionQueue()
        {
            return new SafeQueue<Action>();
        }

        public override ISafeQueue<object> CreateObjectQueue()
        {
            return new SafeQueue<object>();
        }

        public override void XmlSerializeObject<K>(K obj, string filePath)
        {
            XmlUtils.XmlSerializeObject(obj, filePath);
        }

        public override K XmlDeserializeObject<K>(string filePath)
        {
            return XmlUtils.XmlDeserializeObject<K>(filePath);
        }

        public override K XmlDeserializeObjectFromString<K>(string str)
        {
            return XmlUtils.XmlDeserializeObjectFromString<K>(str);
        }

        public override string XmlSerializeObjectToString(object obj)
        {
            return XmlUtils.XmlSerializeObjectToString(obj);
        }

        /// <summary>
        /// A new DirectoryMolder is made per call and bound to the given progress token, so
        /// concurrent calls do not share molder state.
        /// </summary>
        public override void MoldDirectory(
            ISieve sieve,
            IManifest manifest,
            string path,
            EntryContainer entry,
            IFileAccessAuditor fileAccessAuditor,
            IProgressToken progress)
        {
            DirectoryMolder directoryMolder = new DirectoryMolder(progress);

            directoryMolder.MoldFrom(sieve, manifest, path, fileAccessAuditor, entry);
        }

        /// <summary>
        /// Walks the manifest and fills in each node through a new SignatureReader bound to the
        /// hard-link steward, and tags the walk with the signature-scan supplement state.
        /// </summary>
        public override IStreamingManifest PopulateSignatures(
            IStreamingManifest manifest, IHardLinkSteward hardLinkSteward, IProgressToken progress)
        {
            const DesktopSupplementState state = DesktopSupplementState.SignatureScan | DesktopSupplementState.SignatureScan;
            return ManifestPedometer.WalkManifest(manifest, progress, new SignatureReader(hardLinkSteward).PopulateNode, state);
        }

        /// <summary>
        /// SignManifest runs on the caller's manifest before the walk, so the passed object is
        /// changed as a side effect, and the walk then sees the signed manifest.
        /// </summary>
        public override IStreamingManifest PopulateHardLinks(IManifest manifest, IHardLinkSteward hardLinkSteward, IProgressToken progress)
        {
            manifest.SignManifest();
            HardLinkReader hardLinkData = new HardLinkReader(hardLinkSteward);
            // The result is the walked streaming manifest produced by ManifestPedometer, not the
            // manifest passed in.
            return ManifestPedometer.WalkManifest(manifest, progress, hardLinkData.PopulateNode, DesktopSupplementState.HardLinkScan);
        }

        /// <summary>
        /// Changes target in place by visiting every node with MatchNode, which draws on source.
        /// Unlike CompleteNopEntries, no new manifest is produced.
        /// </summary>
        public override void CompleteMatchingEntries(IStreamingManifest target, IStreamingManifest source)
        {
            VisitManifest(target, new MatchMaker(source).MatchNode);
        }

        /// <summary>
        /// Leaves target untouched: each node passes through MatchNopNode on its way into a new
        /// ephemeral manifest, whose Reader is returned.
        /// </summary>
        public override IStreamingManifest CompleteNopEntries(IStreamingManifest target, IStreamingManifest source)
        {
            IEphemeralManifest result = new EphemeralManifest();
            ManifestOperations.ModifyManifest(result.Writer, target, new MatchMaker(source).MatchNopNode);
            return result.Reader;
        }

        public override IServiceController CreateServiceController(string serviceName)
        {
            return new RealServiceController(serviceName);
        }

        /// <summary>
        /// Each call adds another subscription to the cache's rebuild event, so calling CreateAgent
        /// twice leaves two handlers that both run on each rebuild. The Action is wrapped in a
        /// typed EventHandler so that it can be attached to that event.
        /// </summary>
        public override Ralsalia.Agent.IAgent CreateAgent(string workDirPath, Action<object, EventArgs> rebuildLocalCacheHandler)
        {
            agentLocalFilesCache.RebuildCacheCall += new EventHandler<RebuildCacheArgs>(rebuildLocalCacheHandler);
            IAgentCreator agentCreator = AgentCreator.GetInstance();
            // The agent is given the shared local files cache and a new throttled stream creator;
            // the created agent is stored for GetAgent.
            theAgent = agentCreator.CreateAgent(workDirPath, new ThrottledStreamCreator(), agentLocalFilesCache);
            return theAgent;
        }

        /// <summary>
        /// Replaces the stored agent with any IAgent, including one not made by CreateAgent,
        /// without touching the cache subscription.
        /// </summary>
        public void SetAgent(Agent.IAgent fakeAgent)
        {
            theAgent = fakeAgent;
        }

        public override Ralsalia.Agent.IAgent GetAgent()
        {
            CheckSingleton<Ralsalia.Agent.IAgent>(theAgent);
            return theAgent;
        }

        /// <summary>
        /// Skips CheckSingleton, so callers can test for null before CreateAgent has run.
        /// </summary>
        public override Ralsalia.Agent.IAgent UnsafeGetAgent()
        {
            return theAgent;
        }

        /// <summary>
        /// The snapshot set id comes back through the out parameter; ReleasePersistentVssSnapshot
        /// takes that id to delete the persistent snapshot.
        /// </summary>
        public override void TakeVssSnapshot(VSS_VOLUME[] volumes, bool forceSystemProvider, bool persistent, out string snapshotSetId)
        {
            VssWrapper.TakeVssSnapshot(volumes, forceSystemProvider, persistent, out snapshotSetId);
        }

        public override void TakePreShutdownPersistentVssSnapshot()
        {
            VssWrapper.TakePreShutdownPersistentVssSnapshot();
        }

        public override void ReleasePersistentVssSnapshot(string snapshotSetId)
        {
            VssWrapper.SafeDeletePersistentVssSnapshotById(snapshotSetId);
        }

        /// <summary>
        /// Both stream factories wrap a FileStream built on the caller's handle. This one
        /// additionally passes the wrapper through ThrottledStreamCreator, so its reads and writes
        /// are subject to throttling.
        /// </summary>
        public override IFileStream CreateThrottledFileStream(
            string path, Microsoft.Win32.SafeHandles.SafeFileHandle handle, FileAccess access)
        {
            return ThrottledStreamCreator.CreateThrottledStream(
                new ManagedFileStream(path, new FileStream(handle, access)));
        }

        public override IFileStream CreateNonThrottledFileStream(
            string path, Microsoft.Win32.SafeHandles.SafeFileHandle handle, FileAccess access)
        {
            return new ManagedFileStream(path, new FileStream(handle, access));
        }

        public override IStreamReader CreateStreamReader(string path, Encoding encoding)
        {
            return new RealStreamReader(path, encoding);
        }

        public override IStreamWriter CreateStreamWriter(string path, bool toAppend, Encoding encoding)
        {
            return new RealStreamWriter(path, toAppend, encoding);
        }

        public override IBinaryStreamWriter CreateBinaryStreamWriter(string path, bool toAppend)
        {
            return new RealBinaryStreamWriter(path, toAppend);
        }

        public override IBinaryStreamWriter CreateBinaryStreamWriter(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
        {
            return new RealBinaryStreamWriter(handle);
        }

        public override IBinaryStreamReader CreateBinaryStreamReader(string path)
        {
            return new RealBinaryStreamReader(path);
        }

        public override IBinaryStreamReader CreateBinaryStreamReader(byte[] buffer, int offset, int size)
        {
            return new RealBinaryStreamReader(buffer, offset, size);
        }

        /// <summary>
        /// Builds the plain reader through the path overload and then wraps it for buffering, so
        /// both variants open the file the same way.
        /// </summary>
        public override IBinaryStreamReader CreateBufferedBinaryStreamReader(string path)
        {
            return new BufferedBinaryStreamReader(CreateBinaryStreamReader(path));
        }

        /// <summary>
        /// Both this method and GetNonAlloyedFolderPath call Environment.GetFolderPath, so they
        /// return the same path for the same folder.
        /// </summary>
        public override string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }

        public override string GetNonAlloyedFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }

        public override string GetSpecialFolderAsDefaultUser(int nFolder)
        {
            return Win32Shell.GetSpecialFolderAsDefaultUser(nFolder);
        }

        /// <summary>
        /// Path.GetTempPath returns the directory with a trailing backslash, for example
        /// "C:\Windows\Temp\".
        /// </summary>
        public override string GetSystemTempPath()
        {
            return Path.GetTempPath();
        }

        public override IEnumerable<FileSystemEntryInfo> GetDirectoryEnumerable(string path)
        {
            return new DirectoryEnumerable(path);
        }

        public override IEnumerable<FileSystemEntryInfo> GetDirectoryEnumerable(string path, string suffix)
        {
            return new DirectoryEnumerable(path, suffix);
        }

        public override void CloneDirectoryRecursively(string sourcePath, string destPath)
        {
            new DirectoryCloner().CloneDir(sourcePath, destPath);
        }

        public override ISieve CreateMachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            return new MachineAreaSieve(policy, macroExpander, sieveType);
        }

        public override ISieve CreateSieve(ImageArea area, IMacroExpander macroExpander)
        {
            return new Sieve(area, macroExpander);
        }

        public override ImageArea CombineImageAreas(ImageArea x, ImageArea y)
        {
            return Sieve.CombineImageAreas(x, y);
        }

        public override ISieve CombineSieves(ISieve[] sieves)
        {
            return CombinationSieve.CombineSieves(sieves);
        }

        public override ISievePredicate CreateSievePredicate(IMacroExpander macroExpander, MachineSieveType sieveType, DesktopPolicy policy)
        {
            return new SievePredicate(macroExpander, sieveType, policy);
        }

        public override ISievePredicate CreateSievePredicate(IMacroExpander expander, ImageArea imageArea)
        {
            return new SievePredicate(expander, imageArea);
        }

        public override ISievePredicate CreateSievePredicate(ISieve sieve)
        {
            return new SievePredicate(sieve);
        }

        public override IVolumeSievePredicate CreateVolumeSievePredicate(IStreamingManifest manifest)
        {
            return new VolumeSievePredicate(manifest);
        }

        /// <summary>
        /// Threads made by this overload are background threads, so they do not keep the process
        /// alive; pass false to the next overload for a foreground thread.
        /// </summary>
        public override IThread CreateThread(ThreadStart func)
        {
            return new RealThread(func, true);
        }

        public override IThread CreateThread(ThreadStart func, bool isBackground)
        {
            return new RealThread(func, isBackground);
        }

        public override ICollection<IWMIObject> ExecuteWMIQuery(ManagementScope scope, string queryString)
        {
            return RealWMIObject.ExecuteWMIQuery(scope, queryString);
        }

        /// <summary>
        /// A null whereClause selects the WMIProperty constructor without a filter. For example,
        /// ("Win32_BIOS", fields, null) queries every instance, while a non-null clause restricts
        /// the query.
        /// </summary>
        public override List<SingleCharacteristic> GetWMIProperty(ManagementScope scope, string property, string[] fields, string whereClause)
        {
            return whereClause == null
                ? new WMIProperty(scope, property, fields).ToCharacteristics()
                : new WMIProperty(scope, property, fields, whereClause).ToCharacteristics();
        }

        public override ManagementScope CreateManagementScope()
        {
            return new ManagementScope();
        }

        public override ManagementScope CreateManagementScope(string scopeName)
        {
            return new ManagementScope(scopeName);
        }

        public override FileDataInfo CalculateDataSignatureAndSize(IFileOpener opener, string filename)
        {
            return SignatureCalculator.CalculateDataSignatureAndSize(opener, filename);
        }

        public override Signature CalculateMetaSignature(IFileOpener opener, string filename)
        {
            return SignatureCalculator.CalculateMetaSignature(opener, filename);
        }

        public override Signature CalculateSignature(MetaData metaData)
        {
            return SignatureCalc.CalculateSignature(metaData);
        }

        public override Signature CalculateSignature(IFileStream stream, long length)
        {
            return SignatureCalc.CalculateSignatureFromStream(stream, length);
        }

        public override Signature CalculateSignatureNoCache(IFileOpener opener, string filename)
        {
            return SignatureCalculator.CalculateDataSignatureNoCache(opener, filename);
        }

        /// <summary>
        /// This timer goes through TimerKeeper, and CancelTimer cancels through the same helper;
        /// the two-interval SetTimer further down builds a Timer directly instead.
        /// </summary>
        public override System.Threading.Timer SetTimer(int interval, Action callback)
        {
            return TimerKeeper.SetTimer(interval, callback);
        }

        public override void CancelTimer(System.Threading.Timer timerToCancel)
        {
            TimerKeeper.CancelTimer(timerToCancel);
        }

        /// <summary>
        /// Builds an in-memory IManifest through ManifestOperations; the methods that follow write
        /// streaming results into an ephemeral manifest instead.
        /// </summary>
        public override IManifest PruneFromManifest(
            IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            return ManifestOperations.PruneFromManifest(manifest, prunePredicate);
        }

        /// <summary>
        /// Same pruning as the method above, but written into a new ephemeral manifest whose Reader
        /// is returned.
        /// </summary>
        public override IStreamingManifest PruneFromManifestStreaming(
            IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.PruneFromManifest(result.Writer, manifest, prunePredicate);
            return result.Reader;
        }

        /// <summary>
        /// With removeRoot passed through unchanged, the caller decides whether the root node
        /// survives the pruning.
        /// </summary>
        public override IStreamingManifest PruneWithLineage(
            IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.PruneWithLineage(result.Writer, manifest, predicate, removeRoot);
            return result.Reader;
        }

        /// <summary>
        /// The using block disposes the file-backed writer before the method returns, even when
        /// pruning throws, so the manifest at resultPath is finished writing by the time the call
        /// ends.
        /// </summary>
        public override void PruneWithLineage(string resultPath, IStreamingManifest manifest,
            ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            // The writer is created through simpleFileSystem, so this overload needs a singleton
            // set that created that field.
            using (IStreamingWriteManifest result = new BinaryStreamingWriteManifest(simpleFileSystem, resultPath))
            {
                ManifestOperations.PruneWithLineage(result, manifest, predicate, removeRoot);
            }
        }

        public override void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            ManifestOperations.VisitManifest(manifest, action);
        }

        /// <summary>
        /// Unlike VisitManifest, the action runs while nodes are copied into a new ephemeral
        /// manifest, so the input manifest is left as it was.
        /// </summary>
        public override IStreamingManifest ModifyManifest(IStreamingManifest manifest, Action<ManifestNode> action)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.ModifyManifest(result.Writer, manifest, action);
            return result.Reader;
        }

        /// <summary>
        /// The pre-action runs before a node's children are visited and the post-action after them,
        /// both through ManifestOperations.VisitManifest.
        /// </summary>
        public override void VisitManifest(IStreamingManifest manifest, Action<ManifestNode> preAction, Action<ManifestNode> postAction)
        {
            ManifestOperations.VisitManifest(manifest, preAction, postAction);
        }

        /// <summary>
        /// A new PrefetchSelector per call, bound to the manifest and the steward that receives new
        /// hard-link groups.
        /// </summary>
        public override IStreamingManifest SelectPrefetch(IStreamingManifest manifest, IMacroExpander macroExpander, IHardLinkSteward newGroupsSteward)
        {
            PrefetchSelector selector = new PrefetchSelector(macroExpander, newGroupsSteward, manifest);
            return selector.Select();
        }

        /// <summary>
        /// The order matters: newer is compared against older, and swapping them gives the opposite
        /// delta.
        /// </summary>
        public override IStreamingManifest DeltaManifest(IStreamingManifest newer, IStreamingManifest older)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.DeltaManifest(result.Writer, newer, older);
            return result.Reader;
        }

        public override IStreamingManifest MarkManifestImages(IStreamingManifest cvdManifest, PvdInfo pvdInfo)
        {
            return ManifestTaxonomy.MarkManifestImages(cvdManifest, pvdInfo);
        }

        /// <summary>
        /// With no base image manifest, marking runs against an empty Manifest with guid 0. For
        /// example, MarkManifestBi(machine, null, 42, false) ignores 42 and marks against an empty
        /// manifest with guid 0.
        /// </summary>
        public override IStreamingManifest MarkManifestBi(
            IStreamingManifest machine, IStreamingManifest bi, int biGuid, bool resetMachineOnlyEntries)
        {
            EphemeralManifest result = new EphemeralManifest();
            if (bi == null)
            {
                ManifestOperations.MarkManifestBi(result.Writer, machine, new Manifest(), 0, resetMachineOnlyEntries);
            }
            else
            {
                ManifestOperations.MarkManifestBi(result.Writer, machine, bi, biGuid, resetMachineOnlyEntries);
            }
            return result.Reader;
        }

        /// <summary>
        /// Upload and download deltas are separate ManifestOperations calls; both write into a new
        /// ephemeral manifest and return its Reader.
        /// </summary>
        public override IStreamingManifest DeltaForUploadManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.DeltaForUploadManifest(result.Writer, lhs, rhs);
            return result.Reader;
        }

        public override IStreamingManifest DeltaForDownloadManifest(IStreamingManifest lhs, IStreamingManifest rhs)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.DeltaForDownloadManifest(result.Writer, lhs, rhs);
            return result.Reader;
        }

        /// <summary>
        /// new DriveInfo throws ArgumentException for a path that is not a drive root or letter, so
        /// callers pass values such as "C:\" or "C".
        /// </summary>
        public override DriveType GetDriveType(string path)
        {
            DriveInfo driveInfo = new DriveInfo(path);
            return driveInfo.DriveType;
        }

        /// <summary>
        /// Used bytes are total size minus free space. For example, a 500 GB volume with 120 GB
        /// free reports 380 GB. TotalFreeSpace ignores per-user quotas.
        /// </summary>
        public override long GetDriveUsedBytes(string path)
        {
            DriveInfo driveInfo = new DriveInfo(path);
            return driveInfo.TotalSize - driveInfo.TotalFreeSpace;
        }

        /// <summary>
        /// Returns TotalFreeSpace, which ignores per-user disk quotas, unlike
        /// DriveInfo.AvailableFreeSpace.
        /// </summary>
        public override long GetDriveFreeBytes(string path)
        {
            DriveInfo driveInfo = new DriveInfo(path);
            return driveInfo.TotalFreeSpace;
        }

        public override bool HaveEnoughDiskSpace(char driveLetter, long requiredSize)
        {
            return DiskScrooge.HaveEnoughDiskSpace(driveLetter, requiredSize);
        }

        public override IHintPipe CreateHintPipe()
        {
            return new HintPipe();
        }

        public override IMiniFilterPipe CreateMiniFilterPipe(string portName)
        {
            return new MiniFilterPipe(portName);
        }

        /// <summary>
        /// Stores the new steady state so GetSteadyState can return it; a second call replaces the
        /// stored instance.
        /// </summary>
        public override ISteadyState CreateSteadyState()
        {
            theSteadyState = new SteadyState();
            return theSteadyState;
        }

        /// <summary>
        /// The mailbox is stored for GetModificationMailbox, which returns it without a null guard.
        /// </summary>
        public override IModificationMailbox CreateModificationMailbox()
        {
            modificationMailbox = new ModificationMailbox();
            return modificationMailbox;
        }

        public override IModificationMailbox GetModificationMailbox()
        {
            return modificationMailbox;
        }

        /// <summary>
        /// Assigns the public instance field, so GetStenographer on the same Real object returns
        /// this instance.
        /// </summary>
        public override IStenographer CreateStenographer()
        {
            theStenographer = new Stenographer();
            return theStenographer;
        }

        public override IStenographer GetStenographer()
        {
            CheckSingleton<IStenographer>(theStenographer);
            return theStenographer;
        }

        public override ISynchronizer CreateSynchronizer(object obj)
        {
            return new Synchronizer(obj);
        }

        /// <summary>
        /// MonitorExit must run on the thread that entered, and MonitorWait and MonitorPulse
        /// require the caller to hold the lock; otherwise Monitor throws
        /// SynchronizationLockException.
        /// </summary>
        public override void MonitorEnter(object obj)
        {
            System.Threading.Monitor.Enter(obj);
        }

        public override void MonitorExit(object obj)
        {
            System.Threading.Monitor.Exit(obj);
        }

        /// <summary>
        /// Returns false when msecs passes without a pulse; the lock is reacquired before the
        /// method returns in either case.
        /// </summary>
        public override bool MonitorWait(object obj, int msecs)
        {
            return System.Threading.Monitor.Wait(obj, msecs);
        }

        public override void MonitorPulse(object obj)
        {
            System.Threading.Monitor.Pulse(obj);
        }

        /// <summary>
        /// dosDrives is unguarded here, so this throws NullReferenceException unless
        /// CreateSingletons or CreateSingletonsForQA has run.
        /// </summary>
        public override string GetDosPath(string path)
        {
            return dosDrives.GetDosPath(path);
        }

        public override string TranslateHint(string hintPath)
        {
            return HintTranslator.Translate(hintPath);
        }

        /// <summary>
        /// Collects DriveInfo names such as "C:\" and "D:\" in the order DriveInfo.GetDrives
        /// reports them.
        /// </summary>
        public override string[] GetLogicalDrives()
        {
            var drives = DriveInfo.GetDrives();
            string[] driveNames = new string[drives.Length];
            for (int i = 0; i < drives.Length; ++i)
            {
                driveNames[i] = drives[i].Name;
            }
            return driveNames;
        }

        /// <summary>
        /// Wraps each DriveInfo in a RealDriveInfo, keeping the same index order as
        /// GetLogicalDrives.
        /// </summary>
        public override IDriveInfo[] GetLogicalDriveInfo()
        {
            var drives = DriveInfo.GetDrives();
            IDriveInfo[] driveInfo = new IDriveInfo[drives.Length];
            for (int i = 0; i < drives.Length; ++i)
            {
                driveInfo[i] = new RealDriveInfo(drives[i]);
            }
            return driveInfo;
        }

        /// <summary>
        /// Takes the census list and returns it as an array copy.
        /// </summary>
        public override HWDevice[] GetHWDevices()
        {
            var hwCensus = new HWDeviceCensus();
            List<HWDevice> result = hwCensus.HWDeviceList();
            return result.ToArray();
        }

        public override SecurityIdentifier GetMachineSid()
        {
            return MachineSid.Get();
        }

        /// <summary>
        /// A null or empty hive path returns null instead of a loaded hive, so callers must check
        /// for null before using the result.
        /// </summary>
        public override ILoadedHive CreateLoadedHive(string loadSubKey, string hivePath)
        {
            if (String.IsNullOrEmpty(hivePath))
            {
                return null;
            }
            return new LoadedHive(loadSubKey, hivePath);
        }

        public override IAutoResetEvent CreateEvent()
        {
            return new RealAutoResetEvent();
        }

        /// <summary>
        /// The return expression reads result.Result before the using block disposes the writer, so
        /// the summed manifest is captured first. The null argument is passed through as the
        /// operation's last parameter.
        /// </summary>
        public override IManifest SumManifest(IStreamingManifest manifest, IStreamingManifest delta)
        {
            using (StreamingWriteManifest result = new StreamingWriteManifest())
            {
                ManifestOperations.SumManifestDelta(result, manifest, delta, null);
                return result.Result;
            }
        }

        /// <summary>
        /// The streaming form of SumManifest: the same SumManifestDelta call writes into an
        /// ephemeral manifest instead of a StreamingWriteManifest.
        /// </summary>
        public override IStreamingManifest SumManifestStreaming(IStreamingManifest manifest, IStreamingManifest delta)
        {
            EphemeralManifest result = new EphemeralManifest();
            ManifestOperations.SumManifestDelta(result.Writer, manifest, delta, null);
            return result.Reader;
        }

        public override IStreamingManifest ConditionalCopyNodes(IStreamingManifest manifest,
            IStreamingManifest copySource, ManifestOperations.NodeTestPredicate predicate)
        {
            EphemeralManifest result = new EphemeralManifest();

            ManifestOperations.ConditionalCopyNodes(
                result.Writer, manifest, copySource, predicate);
            return result.Reader;
        }

        public override IManifest ConvertManifest(IStreamingManifest manifest)
        {
            return ManifestUtils.ConvertManifest(manifest);
        }

        public override void WriteStreamingManifest(IStreamingManifest manifest, string path)
        {
            ManifestUtils.WriteManifest(manifest, simpleFileSystem, path);
        }

        public override void WriteManifest(IManifest manifest, string path)
        {
            ManifestUtils.WriteManifest(manifest, path);
        }

        public override IManifest ReadManifest(string fileName)
        {
            return ManifestUtils.ReadManifest(fileName);
        }

        public override IStreamingManifest ReadStreamingManifestAndUpgradeIfNeeded(string fileName)
        {
            return new ManifestOps().ReadStreamingManifestAndUpgradeIfNeeded(fileName);
        }

        public override IWindowsRestarter GetWindowsRestarter()
        {
            return new WindowsRestarter();
        }

        public override void RecursiveDirectoryDelete(string fullPath)
        {
            DirectoryScrub.RecursiveDirectoryDelete(fullPath);
        }

        /// <summary>
        /// UTC time; DateTimeNow further down returns local time instead.
        /// </summary>
        public override DateTime UtcNow()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns a non-negative value below int.MaxValue from the shared generator.
        /// </summary>
        public override int Random()
        {
            return random.Next();
        }

        public override void Sleep(int interval)
        {
            System.Threading.Thread.Sleep(interval);
        }

        /// <summary>
        /// Reports the id of the process running this code.
        /// </summary>
        public override int GetCurrentProcessId()
        {
            Process currentProcess = Process.GetCurrentProcess();
            return currentProcess.Id;
        }

        public override IStreamRequestWorker CreateStreamRequestWorker()
        {
            return new StreamRequestWorker();
        }

        /// <summary>
        /// Unlike CreateStreamRequestWorker, this returns what StreamRequestWorker.Get provides
        /// instead of constructing a new worker.
        /// </summary>
        public override IStreamRequestWorker GetStreamRequestWorker()
        {
            return StreamRequestWorker.Get();
        }

        public override IStreamRequestPipe CreateStreamRequestPipe()
        {
            return new StreamRequestPipe();
        }

        public override IWorkerThread CreateWorkerThread(Action action, int interval)
        {
            return new WorkerThread(action, interval);
        }

        public override IQueueThread CreateQueueThread()
        {
            return new QueueThread();
        }

        public override void MergeRegistry(INativeKey patch, INativeKey target, IHiveSieve hiveSieve, string fullPath)
        {
            RegistryMerger.Merge(patch, target, hiveSieve, fullPath);
        }

        public override void CloneCocatoAdditionalRegistry(string outputDirectory, string outputHiveFilePrefix)
        {
            CocatoAdditionalRegistryCloner.RegistryClone(outputDirectory, outputHiveFilePrefix);
        }

        public override void SubtractRegistry(string keyPath, INativeKey newKey, INativeKey oldKey, HiveDeleteList deleteList, IHiveSieve sieve)
        {
            RegistrySubtractor.Subtract(keyPath, newKey, oldKey, deleteList, sieve);
        }

        public override bool SubtractRegistryInPlace(string keyPath, INativeKey newKey, INativeKey oldKey, IHiveSieve sieve)
        {
            return RegistryShears.Shear(keyPath, newKey, oldKey, sieve);
        }

        /// <summary>
        /// Runs the subtraction from the empty root key path into a new delete list, which is
        /// returned for the caller to apply, for example through PruneRegistry.
        /// </summary>
        public override HiveDeleteList SubtractRegistry(INativeKey newKey, INativeKey oldKey, IHiveSieve sieve)
        {
            HiveDeleteList deleteList = new HiveDeleteList();
            RegistrySubtractor.Subtract("", newKey, oldKey, deleteList, sieve);
            return deleteList;
        }

        public override INativeKey CreateNativeKey(IntPtr key, string keyPath, RegSAM desiredAccess)
        {
            return new NativeKey(key, keyPath, desiredAccess);
        }

        public override INativeKey CreateNativeKey(IntPtr key, string keyPath, string className, RegSAM desiredAccess)
        {
            return new NativeKey(key, keyPath, className, desiredAccess);
        }

        /// <summary>
        /// Opens a subkey of an existing handle; the CreateNativeKey overloads wrap a handle the
        /// caller already has instead.
        /// </summary>
        public override INativeKey OpenNativeKey(IntPtr key, string path, RegSAM desiredAccess)
        {
            return NativeKey.OpenSubKey(key, path, desiredAccess);
        }

        public override IHiveReviver CreateHiveReviver()
        {
            return new HiveReviver();
        }

        public override INecromancer CreateNecromancer()
        {
            return new Necromancer();
        }

        public override IHintHandler CreateHintHandler(ISieve sieve, IManifest last, IManifest result)
        {
            return new HintHandler(sieve, last, result);
        }

        /// <summary>
        /// A new HintMolder per call; the directories found from renames come back through
        /// renameDirectories.
        /// </summary>
        public override IManifest MoldHints(ISieve sieve, IManifest last,
                                            ICollection<string> hints, ICollection<string> renames, out string[] renameDirectories)
        {
            HintMolder hintMolder = new HintMolder();
            return hintMolder.MoldHints(sieve, last, hints, renames, out renameDirectories);
        }

        /// <summary>
        /// Stores the molder so GetUploadManifestMolder can return it; that Get has no guard and
        /// returns null before this runs.
        /// </summary>
        public override IUploadManifestMolder CreateUploadManifestMolder()
        {
            theUploadManifestMolder = new UploadManifestMolder();
            return theUploadManifestMolder;
        }

        public override IUploadManifestMolder GetUploadManifestMolder()
        {
            return theUploadManifestMolder;
        }

        public override IRestoreManifestMolder CreateRestoreManifestMolder()
        {
            theRestoreManifestMolder = new RestoreManifestMolder();
            return theRestoreManifestMolder;
        }

        public override IRestoreManifestMolder GetRestoreManifestMolder()
        {
            return theRestoreManifestMolder;
        }

        public override IDownloadImageManifestMolder CreateDownloadImageManifestMolder()
        {
            theDownloadImageManifestMolder = new DownloadImageManifestMolder();
            return theDownloadImageManifestMolder;
        }

        public override IDownloadImageManifestMolder GetDownloadImageManifestMolder()
        {
            return theDownloadImageManifestMolder;
        }

        public override IMigrationManifestMolder CreateMigrationManifestMolder()
        {
            theMigrationManifestMolder = new MigrationManifestMolder();
            return theMigrationManifestMolder;
        }

        public override IMigrationManifestMolder GetMigrationManifestMolder()
        {
            return theMigrationManifestMolder;
        }

        public override IDriverLibraryManifestMolder CreateDriverLibraryManifestMolder()
        {
            theDriverLibraryManifestMolder = new DriverLibraryManifestMolder();
            return theDriverLibraryManifestMolder;
        }

        public override IDriverLibraryManifestMolder GetDriverLibraryManifestMolder()
        {
            return theDriverLibraryManifestMolder;
        }

        /// <summary>
        /// Same Create/Get pattern: the local molder is stored and returned unchecked by
        /// GetLocalManifestMolder.
        /// </summary>
        public override ILocalManifestMolder CreateLocalManifestMolder()
        {
            localManifestMolder = new LocalManifestMolder();
            return localManifestMolder;
        }

        public override ILocalManifestMolder GetLocalManifestMolder()
        {
            return localManifestMolder;
        }

        /// <summary>
        /// The catalog is stored for GetManifestCatalog, which returns null until this has run.
        /// </summary>
        public override IManifestCatalog CreateManifestCatalog()
        {
            manifestCatalog = new ManifestCatalog();
            return manifestCatalog;
        }

        public override IManifestCatalog GetManifestCatalog()
        {
            return manifestCatalog;
        }

        public override IOfflineFileMap GetOfflineFileMap()
        {
            CheckSingleton<IOfflineFileMap>(offlineFileMap);
            return offlineFileMap;
        }

        public override IProgressToken CreateManualProgressToken()
        {
            return new ManualProgressToken();
        }

        public override IMacroExpander CreateMacroExpander()
        {
            return new MacroExpander();
        }

        public override IMacroExpander CreateMacroExpanderLogic(List<MacroExpansion> macroDictionary)
        {
            return new MacroExpanderLogic(macroDictionary);
        }

        public override IHintBank CreateHintBank()
        {
            return new HintBank();
        }

        public override HashSet<string> ReadAllFlatHintFile(string path)
        {
            return FlatHintFile.ReadAllFile(path);
        }

        public override IFlatHintFile OpenFlatHintFile(string path)
        {
            return new FlatHintFile(path);
        }

        public override IHintFile OpenHintFile(string path)
        {
            return new HintFile(path);
        }

        public override void PruneRegistry(string baseKey, HiveDeleteList deleteList)
        {
            RegistryPruner.Prune(baseKey, deleteList);
        }

        public override ILocalStore CreateIndexedLocalStore(IFileOpener fileOpener, IStreamingManifest manifest)
        {
            return new IndexedLocalStore(fileOpener, manifest);
        }

        public override ILocalStore CreateEmptyLocalStore()
        {
            return new EmptyLocalStore();
        }

        public override IPivotDrafter CreatePivotDrafter()
        {
            return new PivotDrafter();
        }

        public override IPreCommitReplacer CreatePreCommitReplacer(IPivotDrafter innerPivotDrafter)
        {
            return new PreCommitReplacer(innerPivotDrafter);
        }

        /// <summary>
        /// Records the reason through MalfunctionHandler.SetMalfunctionState with a false flag;
        /// this method itself contains no exit call.
        /// </summary>
        public override void MalfunctionExit(string reason)
        {
            MalfunctionHandler.SetMalfunctionState(reason, false);
        }

        /// <summary>
        /// Ends the whole process with the given code, 1 by default.
        /// </summary>
        public override void EnvironmentExit(int exitCode = 1)
        {
            Environment.Exit(exitCode);
        }

        public override int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Environment.TickCount counts milliseconds since system start and wraps to negative
        /// values after about 24.9 days, so elapsed-time arithmetic on it must allow for
        /// wraparound.
        /// </summary>
        public override int GetTickCount()
        {
            return Environment.TickCount;
        }

        public override IGofer CreateGofer()
        {
            return new Gofer();
        }

        public override ISubsetPredicate CreateSubsetPredicate(IStreamingManifest manifest)
        {
            return new SubsetPredicate(manifest);
        }

        public override IHivePredicate CreateHivePredicate()
        {
            return new HivePredicate();
        }

        /// <summary>
        /// Forwards the per-image manifests and the total prefetch manifest to SkipSuture and
        /// returns its dictionary.
        /// </summary>
        public override Dictionary<ImageInfo, IStreamingManifest> SutureAndBoost(
            Dictionary<ImageInfo, IStreamingManifest> input, IStreamingManifest totalPrefetch)
        {
            return SkipSuture.SutureAndBoost(input, totalPrefetch);
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file on disk and returns its path; it throws
        /// IOException once the temp directory already holds 65535 such files.
        /// </summary>
        public override string GetTempFileName()
        {
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Throws RealError when the value is null. The message names the generic type argument,
        /// not the runtime type; for example, CheckSingleton&lt;IWin32Api&gt;(null) reports
        /// "Singleton is null (Ralsalia.Desktop.Common.IWin32Api)" if that is the interface's full
        /// name. For value-type arguments the check never fires.
        /// </summary>
        protected void CheckSingleton<K>(K singleton)
        {
            if (singleton == null)
            {
                throw new RealError(String.Format("Singleton is null ({0})", typeof(K)));
            }
        }

        /// <summary>
        /// Guards offlineDelivery first, so delivering before CreateSingletons throws RealError
        /// instead of NullReferenceException.
        /// </summary>
        public override void DeliverOfflineFile(ManifestNode node, bool targetInStaging)
        {
            CheckSingleton<OfflineDelivery>(offlineDelivery);
            offlineDelivery.Deliver(node, targetInStaging);
        }

        /// <summary>
        /// Stores the container for GetContainer, which guards it, and for UnsafeGetContainer,
        /// which does not.
        /// </summary>
        public override IContainer CreateContainer()
        {
            theContainer = new Container();
            return theContainer;
        }

        public override IContainer GetContainer()
        {
            CheckSingleton<IContainer>(theContainer);
            return theContainer;
        }

        public override IContainer UnsafeGetContainer()
        {
            return theContainer;
        }

        public override void TakeMiniDump()
        {
            MiniDump.TakeMiniDump();
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread, so its exceptions reach the caller.
        /// </summary>
        public override void Call(Action action)
        {
            action.Invoke();
        }

        /// <summary>
        /// Replaces the registry quit event; references obtained earlier through
        /// GetRegistryQuitEvent keep pointing at the old object.
        /// </summary>
        public override void ResetQuitRegistryEvent()
        {
            quitRegistryEvent = new QuitEvent();
        }

        public override void StartService(string serviceName)
        {
            ServiceConductor.Start(serviceName);
        }

        public override void StopService(string serviceName)
        {
            ServiceConductor.Stop(serviceName);
        }

        /// <summary>
        /// The helper's startup type is cast to uint for callers.
        /// </summary>
        public override uint ServiceStartupType(string serviceName)
        {
            return (uint)ServiceConductor.ServiceStartupType(serviceName);
        }

        public override IInjector GetInjector()
        {
            CheckSingleton<IInjector>(injector);
            return injector;
        }

        public override void DynamicCall(
            string assemblyName, string className, string methodName, params object[] parameters)
        {
            Ralsalia.Desktop.Common.DynamicCall.Call(assemblyName, className, methodName, parameters);
        }

        public override bool HasMethod(string assemblyName, string className, string methodName)
        {
            return Ralsalia.Desktop.Common.DynamicCall.HasMethod(assemblyName, className, methodName);
        }

        public override int GetLastInputTickCount()
        {
            return UserActivity.GetLastInputTickCount();
        }

        /// <summary>
        /// Changes the priority of the entire current process, not just the calling thread.
        /// </summary>
        public override void SetProcessPriorityClass(ProcessPriorityClass priorityClass)
        {
            Process.GetCurrentProcess().PriorityClass = priorityClass;
        }

        /// <summary>
        /// The throttler exists only after CreateThrottler or CreateShimmySingletons; other paths
        /// throw RealError here.
        /// </summary>
        public override IThrottler GetThrottler()
        {
            CheckSingleton<IThrottler>(throttler);
            return throttler;
        }

        public override IThrottler CreateThrottler()
        {
            throttler = new Throttler();
            return throttler;
        }

        /// <summary>
        /// Compares the start of sid with the machine's local SID, ignoring case. For example, with
        /// local SID "S-1-5-21-1-2-3", the value "s-1-5-21-1-2-3-1001" returns true. A null sid
        /// throws NullReferenceException.
        /// </summary>
        public override bool IsLocalSid(string sid)
        {
            return sid.StartsWith(
                UtilityWrapper.GetLocalSid(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// OperationContext.Current is set only while a WCF operation is running; outside one it is
        /// null and this throws NullReferenceException. GetCurrentSessionId has the same
        /// precondition.
        /// </summary>
        public override K GetNonSafeCallbackChannel<K>()
        {
            return OperationContext.Current.GetCallbackChannel<K>();
        }

        public override string GetCurrentSessionId()
        {
            return OperationContext.Current.SessionId;
        }

        /// <summary>
        /// A new restore handler per request, bound to the caller's callback and to the event that
        /// the calling thread waits on.
        /// </summary>
        public override IFileRestoreHandler CreateFileRestoreHandler(
            ITimeMachineCallback callback,
            IAutoResetEvent callingThreadEvent,
            string path,
            ImageVersion version,
            IStreamingManifest manifest,
            ICertificateStore certificateStore)
        {
            return new FileRestoreHandler(callback, callingThreadEvent, path, version, manifest, certificateStore);
        }

        public override OperatingSystem GetOsVersion()
        {
            return Environment.OSVersion;
        }

        public override OSVersion GetOsFamilyVersion(string softwareHivePrefix)
        {
            return OsVersionInformation.GetOsFamilyVersion(softwareHivePrefix);
        }

        public override OSVersion GetSpecificOsVersion(string softwareHivePrefix, string systemHivePrefixWithControlSet)
        {
            return OsVersionInformation.GetSpecificOsVersion(softwareHivePrefix, systemHivePrefixWithControlSet);
        }

        public override OSVersion GetSpecificOsVersion()
        {
            return OsVersionInformation.GetSpecificOsVersion();
        }

        public override string GetOsLicenseType()
        {
            return OsVersionInformation.GetOsLicenseType();
        }

        public override IMarquee GetMarquee()
        {
            CheckSingleton<IMarquee>(marquee);
            return marquee;
        }

        /// <summary>
        /// Reads the version of the assembly that contains Real, not that of the calling assembly.
        /// </summary>
        public override Version GetProductVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Guarded: only CreateSingletons and CreateShimmySingletons create path lore.
        /// </summary>
        public override IPathLore GetPathLore()
        {
            CheckSingleton<IPathLore>(pathLore);
            return pathLore;
        }

        public override IPathTranslator CreateSkeletonPathTranslator(string areaName)
        {
            return new SkeletonPathTranslator(areaName);
        }

        public override string GetImageAreaName(ImageInfo imageInfo)
        {
            return SkeletonPathTranslator.GetImageAreaName(imageInfo);
        }

        public override IPathTranslator CreateSkeletonPathTranslator(ImageInfo imageInfo)
        {
            return SkeletonPathTranslator.Create(imageInfo);
        }

        /// <summary>
        /// The creator supplies both the file-system id and the second constructor argument, so the
        /// opener shares the creator's identity.
        /// </summary>
        public override IFileOpener CreateSkeletonFileOpener(ISkeletonFileCreator skeletonFileCreator)
        {
            return new SkeletonFileOpener(skeletonFileCreator.Id, skeletonFileCreator);
        }

        /// <summary>
        /// The id and the path translator are both derived from the same imageInfo, so they agree
        /// with each other.
        /// </summary>
        public override IFileOpener CreateSkeletonFileOpener(ImageInfo imageInfo)
        {
            return new SkeletonFileOpener(new FileSystemId(imageInfo), SkeletonPathTranslator.Create(imageInfo));
        }

        public override IFileOpener CreateSkeletonFileOpener(FileSystemId fileSystemId, IPathTranslator pathTranslator)
        {
            return new SkeletonFileOpener(fileSystemId, pathTranslator);
        }

        public override void LogManifestCatalogAndMolder(
                    IManifestCatalog catalog, ILocalManifestMolder localMolder, string prefix)
        {
            LogBook.LogManifestMolder(catalog, localMolder, prefix);
        }

        public override void LogAgentManifest(IStreamingManifest streamingManifest, string prefix)
        {
            LogBook.LogAgentManifest(streamingManifest, prefix);
        }

        public override void LogManifest(IStreamingManifest manifest, string prefix)
        {
            LogBook.LogManifest(manifest, prefix);
        }

        public override void LogManifestWithTimestamp(IStreamingManifest manifest, string prefix)
        {
            LogBook.LogManifestWithTimestamp(manifest, prefix);
        }

        public override void LogStreamingRequest(string format, params object[] args)
        {
            LogBook.LogStreamingRequest(format, args);
        }

        public override void LogPerformance(string format, params object[] args)
        {
            LogBook.LogPerformance(format, args);
        }

        public override void ClearDirectoryContents(string path, ShouldNotDeletePredicate shouldNotDeletePredicate)
        {
            DirectoryScrub.ClearDirectoryContents(path, shouldNotDeletePredicate);
        }

        public override void ClearDirectoryContents(string path)
        {
            DirectoryScrub.ClearDirectoryContents(path);
        }

        public override void TrimDownloadAreas(IStreamingManifest manifest, IPathTranslator trimAreaTranslator, bool isStreamingManifest)
        {
            DownloadAreaBarber.TrimDownloadAreas(manifest, trimAreaTranslator, isStreamingManifest);
        }

        public override void DeleteStreamingAreas()
        {
            DownloadAreaBarber.DeleteStreamingAreas();
        }

        public override void AnnounceSecondaryPid(int pid)
        {
            DriverHandshake.AnnounceSecondaryPid(pid);
        }

        public override void CopyNodeWithLineage(IStreamingManifest source, string path, IManifest target)
        {
            ManifestOperations.CopyNodeWithLineage(source, path, target);
        }

        public override void PreCommitHook(IPathTranslator pathTranslator,
            IPivotDrafter pivotDrafter, CommitOperation operation)
        {
            Ralsalia.Desktop.Service.PreCommitHook.Go(pathTranslator, pivotDrafter, operation);
        }

        public override IPreCommitReport CreatePreCommitReport()
        {
            return new PreCommitReport();
        }

        public override IStartupReport CreateStartupReport()
        {
            return new StartupReport();
        }

        public override MachineInventory CollectMachineInventory()
        {
            return CensusTaker.CollectTillQuit();
        }

        public override LocalService CollectLocalService(string name, INativeKey serviceKey)
        {
            return CensusTaker.CollectLocalService(name, serviceKey);
        }

        public override AddRemoveProgram CollectAddRemoveProgram(INativeKey addRemoveProgramKey)
        {
            return AddRemoveProgramMiner.CollectAddRemoveProgram(addRemoveProgramKey);
        }

        /// <summary>
        /// Process.Start can return null when no new process is started, in which case the
        /// RealProcess wraps null.
        /// </summary>
        public override IProcess ShellExecute(string commandString, string args)
        {
            return new RealProcess(Process.Start(commandString, args));
        }

        public override IProcess StartProcess(ProcessStartInfo startInfo)
        {
            return new RealProcess(Process.Start(startInfo));
        }

        public override bool ShellExecuteTillQuit(string path, string args, TimeSpan timeout, out int exitCode)
        {
            return Fork.ShellExecuteTillQuit(path, args, timeout, out exitCode);
        }

        /// <summary>
        /// The path and arguments are logged before the process is created, so the log records the
        /// attempt even if creation fails.
        /// </summary>
        public override bool ShellExecuteTillQuit(string shouldRunKey, MajorCode majorCode, string path, string args, TimeSpan timeout, bool killOnQuit)
        {
            LogBook.LogMajorInfo("ShellExecuteTillQuit: Creating process, path='{0}' args='{1}'", path, args);
            return Fork.ShellExecuteTillQuit(shouldRunKey, majorCode, path, args, timeout, killOnQuit);
        }

        public override bool ExecuteTillQuitWithOutput(string path, string args, TimeSpan timeout, out int exitCode, out string output)
        {
            return Fork.ExecuteTillQuitWithOutput(path, args, timeout, out exitCode, out output);
        }

        public override IMotionDetector GetMotionDetector()
        {
            CheckSingleton<IMotionDetector>(motionDetector);
            return motionDetector;
        }

        public override IMotionDetector CreateMotionDetector()
        {
            motionDetector = new MotionDetector();
            return motionDetector;
        }

        public override void CreateLogCapsule()
        {
            LogBook.CreateLogCapsule();
        }

        public override void RemoveLastLogCapsule()
        {
            LogBook.RemoveLastLogCapsule();
        }

        public override void CreatePerformanceCapsuleInBackground()
        {
            HogDetective.CreatePerformanceCapsuleInBackground();
        }

        public override PartitionStyle GetDiskPartitionStyle(uint diskNumber)
        {
            return UtilityWrapper.GetDiskPartitionStyle(diskNumber);
        }

        public override uint GetDiskNumber(char c)
        {
            return UtilityWrapper.GetDiskNumber(c);
        }

        public override IHiveSieve CreateHiveSieve(string hivePath, HiveSieveRulesType rulesType)
        {
            return new HiveSieve(hivePath, rulesType);
        }

        /// <summary>
        /// Passes true for exitContext. The result is the index of the signaled handle, or
        /// WaitHandle.WaitTimeout (258) when the timeout passes; WaitAny accepts at most 64
        /// handles.
        /// </summary>
        public override int WaitAny(WaitHandle[] waitHandles, TimeSpan timeout)
        {
            return WaitHandle.WaitAny(waitHandles, timeout, true);
        }

        /// <summary>
        /// Any exception captured by the quit event is dropped here; use the overload with the out
        /// parameter to see it.
        /// </summary>
        public override bool RunTillQuit(Action action, TimeSpan timeout)
        {
            Exception exception;
            return quitEvent.RunTillQuit(action, timeout, out exception);
        }

        public override bool RunTillQuitWithPoll(Action action, TimeSpan timeout, Action pollAction, TimeSpan pollInterval)
        {
            Exception exception;
            return quitEvent.RunTillQuitWithPoll(action, timeout, out exception, pollAction, pollInterval);
        }

        public override bool RunTillQuit(Action action, TimeSpan timeout, out Exception innerException)
        {
            return quitEvent.RunTillQuit(action, timeout, out innerException);
        }

        /// <summary>
        /// Forwards to the quit event's UnsafeRunTillQuit variant, which takes no exception out
        /// parameter.
        /// </summary>
        public override bool UnsafeRunTillQuit(Action action, TimeSpan timeout)
        {
            return quitEvent.UnsafeRunTillQuit(action, timeout);
        }

        /// <summary>
        /// The lambda stores the process output in a captured local. stdOutput receives whatever
        /// was stored when RunTillQuit returned, which is null if the lambda had not assigned it by
        /// then.
        /// </summary>
        public override bool WaitForProcessExitWithOutput(IProcess process, TimeSpan timeout, out string stdOutput)
        {
            string output = null;

            Action action = () =>
            {
                output = process.WaitForExitWithOutput();
            };

            bool result = RunTillQuit(action, timeout);
            stdOutput = output;
            return result;
        }

        public override string QuerySymbolicLink(string symbolicLink)
        {
            return UtilityWrapper.QuerySymbolicLink(symbolicLink);
        }

        public override void ForceUnloadHive(string keyName)
        {
            UtilityWrapper.ForceUnloadHive(keyName);
        }

        public override void LogScratchpad(CommitOperation operation)
        {
            LogBook.LogScratchpad(operation);
        }

        public override void LogFile(string subfolder, string path, string name)
        {
            LogBook.LogFile(subfolder, path, name);
        }

        public override void LogObject<V>(string subfolder, V obj, string postfix)
        {
            LogBook.LogObject(subfolder, obj, postfix);
        }

        public override void LogObjectFixedName<V>(string subfolder, V obj, string fileName)
        {
            LogBook.LogObjectFixedName(subfolder, obj, fileName);
        }

        /// <summary>
        /// The reader is disposed at the end of the using block, so the collection that
        /// HintSerializer returns must be fully read by then.
        /// </summary>
        public override ICollection<Hint> DeserializeHints(byte[] buffer, int offset, int count)
        {
            using (RealBinaryStreamReader reader = new RealBinaryStreamReader(buffer, offset, count))
            {
                return HintSerializer.Deserialize(reader);
            }
        }

        public override ICollection<Hint> DeserializeHints(IBinaryStreamReader reader)
        {
            return HintSerializer.Deserialize(reader);
        }

        /// <summary>
        /// The callback form hands each hint to action as it is read instead of building a
        /// collection.
        /// </summary>
        public override void DeserializeHints(IBinaryStreamReader reader, Action<Hint> action)
        {
            HintSerializer.Deserialize(reader, action);
        }

        public override void SerializeHints(ICollection<Hint> hints, IBinaryStreamWriter writer)
        {
            HintSerializer.Serialize(hints, writer);
        }

        public override IBinarySerializable CreateOfflineFileIndex(string path, long index)
        {
            return new OfflineFileIndex(path, index);
        }

        public override OfflineFileIndex DeserializeOfflineFileIndex(IBinaryStreamReader reader)
        {
            return OfflineFileIndex.Deserialize(reader);
        }

        public override ICollection<Hint> ReadAllHints(string path)
        {
            return HintFile.ReadAllHints(path);
        }

        public override void ReadAllHints(string path, Action<Hint> action)
        {
            HintFile.ReadAllHints(path, action);
        }

        public override IChildPrunePredicate CreateChildPrunePredicate(string[] directories)
        {
            return new ChildPrunePredicate(directories);
        }

        public override IStreamingManifest GetArchiveManifest(ImageVersion version)
        {
            return new ArchiveDepotGofer().GetArchiveManifest(version);
        }

        public override IManifest RemoldDirectories(ISieve sieve, IManifest source, string[] directories)
        {
            return HintMolder.RemoldDirectories(sieve, source, directories);
        }

        public override void InstallPivot()
        {
            PivotInstaller.Install();
        }

        public override IHardLinkSteward CreateHardLinkSteward()
        {
            return new HardLinkSteward();
        }

        public override IHardLinkBouncer CreateHardLinkBouncer()
        {
            return new HardLinkBouncer();
        }

        public override IHardLinkBouncer CreateHardLinkBouncer(HardLinkVolumeMap map)
        {
            return new HardLinkBouncer(map);
        }

        public override IHardLinkSteward CreateHardLinkSteward(HardLinkVolumeMap map)
        {
            return new HardLinkSteward(map);
        }

        public override IHardLinkSteward CreateHardLinkSteward(HardLinkStore store)
        {
            return new HardLinkSteward(store);
        }

        /// <summary>
        /// Loads a steward from the file at path; WriteHardLinkSteward writes one back in a form
        /// this overload reads.
        /// </summary>
        public override IHardLinkSteward ReadHardLinkSteward(string path)
        {
            return new HardLinkSteward(path);
        }

        public override void WriteHardLinkSteward(IHardLinkSteward hardLinkSteward, string path)
        {
            hardLinkSteward.Write(path);
        }

        public override void NukePath(string path)
        {
            DirectoryScrub.NukePath(path);
        }

        public override void NukeRegistryKey(string path)
        {
            RegistryNuke.Nuke(path);
        }

        public override void NukeRegistryValue(string keyPath, string valueName)
        {
            RegistryNuke.NukeValue(keyPath, valueName);
        }

        public override void NukeRegistryKey(INativeKey key, string subKey)
        {
            RegistryNuke.Nuke(key, subKey);
        }

        public override void NukeRegistrySubkeys(INativeKey key)
        {
            RegistryNuke.NukeSubkeys(key);
        }

        public override void NukeRegistrySubkeys(string fullPath)
        {
            RegistryNuke.NukeSubkeys(fullPath);
        }

        public override void BackupRegistryValue(IRegistryKeyValueEditor key, string valueName)
        {
            RegistryValueBackup.Backup(key, valueName);
        }

        public override void RestoreRegistryValue(IRegistryKeyValueEditor key, string valueName)
        {
            RegistryValueBackup.Restore(key, valueName);
        }

        public override HardLinkStore HardLinkMapToStore(HardLinkVolumeMap map)
        {
            return HardLinkStoreSerializer.MapToStore(map);
        }

        public override HardLinkVolumeMap HardLinkStoreToMap(HardLinkStore store)
        {
            return HardLinkStoreSerializer.StoreToMap(store);
        }

        /// <summary>
        /// The streaming manifest is converted to an IManifest before the map is built, because
        /// StoreToMap receives the converted form.
        /// </summary>
        public override HardLinkVolumeMap HardLinkStoreToMap(HardLinkStore store, IStreamingManifest manifest)
        {
            return HardLinkStoreSerializer.StoreToMap(store, T.Self.ConvertManifest(manifest));
        }

        public override void BondHardLinks(IPivotDrafter pivotDrafter, IHardLinkSteward steward)
        {
            HardLinkBonder.Bond(pivotDrafter, steward);
        }

        public override void BondHardLinksForMigration(IPivotDrafter pivotDrafter, IHardLinkSteward steward)
        {
            HardLinkBonder.BondForMigration(pivotDrafter, steward);
        }

        public override HardLinkVolumeMap SubtractHardLinkGroups(HardLinkVolumeMap futureMap, HardLinkVolumeMap localMap, IStreamingManifest deltaManifest)
        {
            return HardLinkSubtractor.Subtract(futureMap, localMap, deltaManifest);
        }

        public override void LogHardLinkStore(HardLinkStore store, string prefix)
        {
            LogBook.LogHardLinkStore(store, prefix);
        }

        public override void LogHardLinkMap(HardLinkVolumeMap map, string prefix)
        {
            LogBook.LogHardLinkMap(map, prefix);
        }

        public override HardLinkVolumeMap SieveHardLinks(HardLinkVolumeMap map, IMacroExpander macroExpander,
            MachineSieveType sieveType)
        {
            return HardLinkSieve.Sieve(map, macroExpander, sieveType);
        }

        public override HardLinkVolumeMap AddDisjointHardLinks(
            HardLinkVolumeMap left, HardLinkVolumeMap right,
            IImageIngredients changesetImage)
        {
            return HardLinkAdder.AddDisjointHardLinks(left, right, changesetImage);
        }

        /// <summary>
        /// Environment.ExpandEnvironmentVariables leaves unknown %NAME% references unchanged, so
        /// "%NOPE%\x" comes back as is.
        /// </summary>
        public override string ExpandEnvironmentVariables(string str)
        {
            return Environment.ExpandEnvironmentVariables(str);
        }

        public override ILazyScanLore CreateLazyScanLore()
        {
            return new LazyScanLore();
        }

        public override List<string> FilterVolumes(IEnumerable<string> paths)
        {
            return VolumeFilter.Filter(paths);
        }

        public override IRecycler CreateRecycler(string userSid,
            string[] directories, ITimeMachineCallback callback, IProgressToken progressToken,
            IArchivist archivist, ImageVersion archive)
        {
            return new Recycler(userSid, directories, callback, progressToken, archivist, archive);
        }

        public override string[] GetUserAreaIncludeDirs()
        {
            return UserAreaLore.GetUserAreaIncludeDirs();
        }

        public override void ShelveCurrentSystem(IPivotDrafter pivotDrafter, IPathTranslator stagingPathTranslator)
        {
            Taxidermist.ShelveCurrentSystem(pivotDrafter, stagingPathTranslator);
        }

        public override void SelfUpgrade()
        {
            Promotion.Go();
        }

        /// <summary>
        /// The orphans are computed when the PathOrphanage is constructed and read back through its
        /// Orphans property.
        /// </summary>
        public override List<string> GetOrphanPaths(IEnumerable<string> paths)
        {
            PathOrphanage orphanage = new PathOrphanage(paths);
            return orphanage.Orphans;
        }

        public override string CreateDataDirRoot(char driveLetter)
        {
            return DataDirCreator.CreateDataDirRoot(driveLetter);
        }

        public override void CreateDataDirAreas()
        {
            DataDirCreator.CreateDataDirAreas();
        }

        /// <summary>
        /// Resetting the scratch pad goes through CreateScratchPad on DataDirCreator.
        /// </summary>
        public override void ResetScratchPad()
        {
            DataDirCreator.CreateScratchPad();
        }

        public override void WaitForPnpRelaxation()
        {
            PnpSedative.WaitForPnpRelaxation();
        }

        public override List<AddRemoveProgram> CollectWindowsUpdateList()
        {
            return new WindowsUpdateCensus().WindowsUpdateList();
        }

        public override WindowsPrefetchStats CollectWindowsPrefetchStats()
        {
            return WindowsPrefetchProphet.Collect();
        }

        public override PrefetchProcessStats ParseStatsFromFile(string vssPath)
        {
            return WindowsPrefetchParser.Parse(vssPath);
        }

        public override void RebuildCatRoot2()
        {
            CatRoot2Rebuilder.Go();
        }

        public override IStreamingConductor CreateStreamingConductor(IStreamingManifest manifest, IMacroExpander macroExpander)
        {
            return new StreamingConductor(manifest, macroExpander);
        }

        public override IStreamingConductor CreateWindowsPrefetchStreamingConductor()
        {
            return new WindowsPrefetchStreamingConductor();
        }

        public override IStreamingConductor CreateLastModifiedStreamingConductor(IStreamingManifest manifest)
        {
            return new LastModifiedStreamingConductor(manifest);
        }

        public override IStreamingConductor CreatePathStreamingConductor(IMacroExpander macroExpander)
        {
            return new PathStreamingConductor(macroExpander);
        }

        public override IStreamingConductor CreateLastAccessStreamingConductor()
        {
            return new LastAccessStreamingConductor();
        }

        public override void IgniteInBackground()
        {
            Ignition.IgniteInBackground();
        }

        public override void UnloadAllMirageHives()
        {
            LoadedHive.UnloadAllMirageHives();
        }

        public override string GetProcessFullPath(uint pid)
        {
            return UtilityWrapper.GetProcessFullPath(pid);
        }

        public override IMinimalSet CreateMinimalSet(int intervalMs, IMinimalSetPurveyor purveyor)
        {
            return new MinimalSet(intervalMs, purveyor);
        }

        public override IMinimalSetPurveyor CreateMinimalSetPurveyor()
        {
            return new MinimalSetPurveyor();
        }

        public override IFileAccessAuditor CreateFileAccessAuditor()
        {
            return new FileAccessAuditor();
        }

        public override void UploadCvdObjects()
        {
            Gossipmonger.UploadCvdObjects();
        }

        public override void UploadBasicCvdObjects()
        {
            Gossipmonger.UploadBasicCvdObjects();
        }

        /// <summary>
        /// Unguarded: returns null unless CreateSingletons or CreateSingltonsForScanning created
        /// the PST lore.
        /// </summary>
        public override IPstLore GetPstLore()
        {
            return pstLore;
        }

        public override Signature CalculatePstSignature(string pstPath)
        {
            return UtilityWrapper.CalculatePstSignature(pstPath);
        }

        public override IVerisimilitude GetVerisimilitude()
        {
            CheckSingleton<IVerisimilitude>(verisimilitude);
            return verisimilitude;
        }

        /// <summary>
        /// Creates an ADSystemInfo COM object on every call and reads the computer's distinguished
        /// name from it.
        /// </summary>
        public override string CurrentActiveDirectoryComputerName()
        {
            var adSystemInfo = new ActiveDs.ADSystemInfoClass();
            return adSystemInfo.ComputerName;
        }

        /// <summary>
        /// The DirectoryEntry is disposed when the method returns. Each attribute value is turned
        /// into a string with ToString, and an attribute with no values yields an empty list.
        /// </summary>
        public override IEnumerable<string> QueryActiveDirectoryProperty(string objectDn, string attributeName)
        {
            using (var currentComputerEntry = new System.DirectoryServices.DirectoryEntry(objectDn))
            {
                var returnList = new List<string>();
                foreach (var graph in currentComputerEntry.Properties[attributeName])
                {
                    returnList.Add(graph.ToString());
                }

                return returnList;
            }
        }

        /// <summary>
        /// Joins the group names with semicolons. For example, ["Sales", "Laptops"] becomes
        /// "Sales;Laptops", and an empty group list gives an empty string.
        /// </summary>
        public override string GetComputerActiveDirectoryGroups()
        {
            var groups = ActiveDirectory.GetCurrentComputerGroups();

            return String.Join(";", groups);
        }

        public override bool AddRemoveProgramsEqual(AddRemoveProgram[] left, AddRemoveProgram[] right)
        {
            return CensusTaker.AddRemoveProgramsEqual(left, right);
        }

        public override ISwanSong CreateSwanSong()
        {
            return new SwanSong();
        }

        /// <summary>
        /// Runs a new RegistryBooster's HandleNode over every node and returns the streaming result
        /// built by ManifestOperations.
        /// </summary>
        public override IStreamingManifest BoostRegistryPriority(IManifest manifest)
        {
            RegistryBooster booster = new RegistryBooster();
            return ManifestOperations.ModifyManifest(
                manifest, booster.HandleNode);
        }

        /// <summary>
        /// Must run before GetRegistryPrep, which throws RealError otherwise.
        /// </summary>
        public override void CreateRegistryPrep()
        {
            theRegistryPrep = new RegistryPrep();
        }

        public override IRegistryPrep GetRegistryPrep()
        {
            // The guard names the concrete RegistryPrep type, so the error message shows that type
            // rather than the interface.
            CheckSingleton<RegistryPrep>(theRegistryPrep);
            return theRegistryPrep;
        }

        public override string GetDefaultConfigString(string key)
        {
            return ConfigurationDefaults.GetConfigString(key);
        }

        public override IPerformanceCounter CreatePerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            return new RealPerformaceCounter(categoryName, counterName, instanceName);
        }

        public override IPerformanceCounterCategory CreatePerformanceCounterCategory(string categoryName)
        {
            return new RealPerformanceCounterCategory(categoryName);
        }

        public override uint OpenRegistryKey(IntPtr hKey, string lpSubKey, bool openSymbolicLink, RegSAM desiredAccess, out IntPtr handle)
        {
            return UtilityWrapper.OpenRegistryKey(hKey, lpSubKey, openSymbolicLink, desiredAccess, out handle);
        }

        public override void PurgeOfflineFiles(IManifest streamingManifest)
        {
            Exonerator.PurgeOfflineFiles(streamingManifest);
        }

        public override void TranslateDeviceClass(string guid, out string className, out string displayClassName)
        {
            DeviceClassGuidTranslator.Translate(guid, out className, out displayClassName);
        }

        public override IImageMolder CreateImageMolder(IImageIngredients cvd,
            IImageIngredients oldBi, IImageIngredients[] oldLayers,
            IImageIngredients newBi, IImageIngredients[] newLayers,
            IImageIngredients changeSetBi, IImageIngredients[] changeSetLayers,
            DesktopPolicy policy)
        {
            return new ImageMolder(cvd, oldBi, oldLayers, newBi, newLayers, changeSetBi, changeSetLayers, policy);
        }

        public override string TransformUninstallId(string subKeyName)
        {
            return ProductIdTransformer.TransformUninstallId(subKeyName);
        }

        public override IUpgradeCodeMap CreateUpgradeCodeMap(string softwareKeyPath)
        {
            return new UpgradeCodeMap(softwareKeyPath);
        }

        public override IHiveCocoon CreateHiveCocoon()
        {
            return new HiveCocoon();
        }

        public override IImageIngredients CreateRestoreIngredients()
        {
            return CvdIngredients.CreateRestoreIngredients();
        }

        public override IImageIngredients CreateLocalIngredients()
        {
            return CvdIngredients.CreateLocalIngredients();
        }

        public override IBaseImageIngredients GetBaseImageIngredientsForDownloadImage(IImageIngredients cvdIngredients)
        {
            return BaseImageIngredients.GetBaseImageIngredientsForDownloadImage(cvdIngredients);
        }

        public override IBaseImageIngredients GetBaseImageIngredientsForMigration()
        {
            return BaseImageIngredients.GetBaseImageIngredientsForMigration();
        }

        public override IManifest GetDriverLibraryManifest()
        {
            return DriverLibraryManifestWelder.GetDriverLibraryManifest();
        }

        public override IHiveLaunchpad CreateHiveLaunchpad()
        {
            return new HiveLaunchpad();
        }

        public override IMetaDataDisseminator GetMetaDataDisseminator()
        {
            CheckSingleton<IMetaDataDisseminator>(metaDataDisseminator);
            return metaDataDisseminator;
        }

        public override IPathTranslator CreateStagingAreaDemux()
        {
            return new StagingAreaDemux();
        }

        /// <summary>
        /// Convenience overload, but only use when you need the VSS fallback, prefer passing VSS explicitly
        /// so that the code is more readable.
        /// </summary>
        public override IPathTranslator CreateStagingAreaDemux(bool vssFallback)
        {
            return new StagingAreaDemux(vssFallback);
        }

        /// <summary>
        /// Splits the total prefetch into two out manifests, download and remainder, using the
        /// border manifest and the highest-wins predicate.
        /// </summary>
        public override void SplitPrefetchByImage(IStreamingManifest total, IStreamingManifest border,
            ISievePredicate highestWins, out IStreamingManifest download, out IStreamingManifest remainder)
        {
            DownloadCarver.SplitPrefetchByImage(total, border, highestWins, out download, out remainder);
        }

        public override IDownloadCarver CreateDownloadCarverWithImages(IStreamingManifest totalImageDownload,
            IBaseImageIngredients ingredients, IImageMolder imageMolder, IStreamingManifest newDriverLibrary, bool sieveBaseImage)
        {
            return DownloadCarver.CreateCarverWithImages(totalImageDownload, ingredients, imageMolder, newDriverLibrary, sieveBaseImage);
        }

        public override IDownloadCarver CreateDownloadCarverNoImages(IStreamingManifest prefetchManifest, ImageInfo cvdInfo, IStreamingManifest newDriverLibrary)
        {
            return DownloadCarver.CreateCarverNoImages(prefetchManifest, cvdInfo, newDriverLibrary);
        }

        public override IFileStream CreateFileStreamForSignatures(IFileStream inner)
        {
            return new FileStreamForSignatureScan(inner);
        }

        public override void SetScratchPadAcls()
        {
            DataDirCreator.SetScratchPadAcls();
        }

        public override void StoreNewImage()
        {
            ImageCache.StoreNewImage();
        }

        public override IStreamingManifest InjectDriverLibraryToManifest(IStreamingManifest newLocalManifest,
            IStreamingManifest driverStoreManifest, IStreamingManifest localSievedManifest)
        {
            return DriverLibraryManifestWelder.InjectDriverLibraryToManifest(
                newLocalManifest, driverStoreManifest, localSievedManifest);
        }

        public override void SuperimposeImages(string logicalPath, LayerSetContext layerSetContext, HivePathFunction hivePath, ImageIdentifier bi, ImageIdentifier[] layers, string outputPath)
        {
            HiveCocoon.SuperimposeImages(logicalPath, layerSetContext, hivePath, bi, layers, outputPath);
        }

        public override void SuperimposeImagesWithoutBi(string logicalPath, LayerSetContext layerSetContext, HivePathFunction hivePath, ImageIdentifier[] layers, string outputPath)
        {
            HiveCocoon.SuperimposeImagesWithoutBi(logicalPath, layerSetContext, hivePath, layers, outputPath);
        }

        public override DllProductId[] CollectDllProductIdsMap()
        {
            return MsiMiner.GetDllProductIdsMap();
        }

        public override IManifestCache GetManifestCache()
        {
            CheckSingleton<IManifestCache>(manifestCache);
            return manifestCache;
        }

        public override void GraftChildren(Ralsalia.Common.Manifest.DirectoryEntry source, Ralsalia.Common.Manifest.DirectoryEntry target)
        {
            ManifestOperations.GraftChildren(source, target);
        }

        public override string LookupServiceDisplayName(string serviceName)
        {
            return RealServiceController.LookupServiceDisplayName(serviceName);
        }

        public override Action SelectNextActionOffline(out int interval)
        {
            return Compass.SelectNextActionOffline(out interval);
        }

        public override Action SelectNextActionOnline(out int interval)
        {
            return Compass.SelectNextActionOnline(out interval);
        }

        /// <summary>
        /// Guarded with the concrete FileCoronation type; only CreateSingletons creates it.
        /// </summary>
        public override IFileCoronation GetFileCoronation()
        {
            CheckSingleton<FileCoronation>(fileCoronation);
            return fileCoronation;
        }

        public override List<string> BuildPolicyVolumesList(DesktopPolicy policy)
        {
            return VolumeFilter.BuildPolicyVolumesList(policy);
        }

        public override ulong GetFileVersion(string path)
        {
            return UtilityWrapper.GetFileVersion(path);
        }
        /// <summary>
        /// TimeZoneInfo.Local is cached by the runtime, so a time-zone change on the machine is not
        /// seen here until that cache is cleared.
        /// </summary>
        public override string GetTimeZoneId()
        {
            return TimeZoneInfo.Local.Id;
        }

        public override string VerifyTrustByCatalog(string filePath)
        {
            return UtilityWrapper.VerifyTrustByCatalog(filePath);
        }

        public override bool VerifyTrustByEmbeddedSignature(string filePath)
        {
            return UtilityWrapper.VerifyTrustByEmbeddedSignature(filePath);
        }

        public override void ClearBootBlock()
        {
            BootBlock.ClearBootBlock();
        }

        public override void RegisterBootBlock(string softwareHivePrefix)
        {
            BootBlock.RegisterBootBlock(softwareHivePrefix);
        }

        public override void UnregisterBootBlock(string softwareHivePrefix)
        {
            BootBlock.UnregisterBootBlock(softwareHivePrefix);
        }

        public override RegistryHive CombineRegistryPolicy(RegistryHive left, RegistryHive right)
        {
            return HiveSieve.CombineRegistryPolicy(left, right);
        }

        public override RegistryHive HiveRules(string logicalPath, HiveSieveRulesType ruleType)
        {
            return HiveSieve.HiveRules(logicalPath, ruleType);
        }

        public override IWin32PrivilegeWrapper GetWin32PrivilegeWrapper()
        {
            return new Win32PrivilegeWrapper();
        }

        public override IUserDrawer CreateUserDrawer()
        {
            return new UserDrawer();
        }

        public override AddRemoveProgram[] MineAddRemoveProgram(string hivePrefix)
        {
            return AddRemoveProgramMiner.CollectAddRemovePrograms(hivePrefix);
        }

        public override void ReportNotEnoughDiskSpace(
            NotEnoughDiskSpaceError error, DesktopState state)
        {
            DownloadFinale.ReportNotEnoughDiskSpace(error, state);
        }

        public override void HandleUploadError(ServerError error)
        {
            UploadFinale.HandleError(error);
        }

        public override void HandleDownloadError(ServerError error)
        {
            DownloadFinale.HandleError(error);
        }

        public override void LiveDeliverDriverLibrary(out bool shouldReboot)
        {
            DriverLibrarian.LiveDeliverDriverLibrary(out shouldReboot);
        }

        public override void EvictPath(string path)
        {
            Evictor.EvictPath(path);
        }

        public override void EvictPath(string path, IPivotDrafter pivotDrafter, out bool shouldReboot)
        {
            Evictor.EvictPath(path, pivotDrafter, out shouldReboot);
        }

        public override Guid CreateGuid()
        {
            return Guid.NewGuid();
        }

        public override void AddDriverLibraryToDevicePath(string softwareKeyPrefix, IStreamingManifest newLocalManifest, bool isXp)
        {
            DriverLibraryDevicePath.AddToDevicePath(softwareKeyPrefix, newLocalManifest, isXp);
        }

        public override string CollectSysreport()
        {
            return SysreportExcavator.CollectSysreport();
        }

        /// <summary>
        /// The same simpleFileSystem object is returned as both opener and creator, so files
        /// created through one are visible to the other.
        /// </summary>
        public override IFileOpener GetSimpleFileOpener()
        {
            return simpleFileSystem;
        }

        public override IFileCreator GetSimpleFileCreator()
        {
            return simpleFileSystem;
        }

        public override string MyExecutablePath()
        {
            return Win32Real.MyExecutablePath();
        }

        public override SysreportType GetSysreportType(long sysreportToken)
        {
            return SysreportTokenGenerator.GetSysReportType(sysreportToken);
        }

        public override void PortLocalHiveCacheIfNeeded(PvdInfo localCvdInfo)
        {
            Porter.PortLocalHiveCacheIfNeeded(localCvdInfo);
        }

        public override bool PortStagingAreaHiveCacheIfNeeded(string path, out string portedPath)
        {
            return Porter.PortStagingAreaHiveCacheIfNeeded(path, out portedPath);
        }

        public override void PortNextCommitOperationIfNeeded()
        {
            Porter.PortNextCommitOperationIfNeeded();
        }

        public override void EvictV2HiveCache(IPivotDrafter pivotDrafter)
        {
            Porter.EvictV2HiveCache(pivotDrafter);
        }

        public override bool IsInV2HiveCache(string path)
        {
            return Porter.IsInV2HiveCache(path);
        }

        public override IStreamingWriteManifest CreateBinaryStreamingWriteManifest(IFileCreator fileCreator, string path)
        {
            return new BinaryStreamingWriteManifest(fileCreator, path);
        }

        /// <summary>
        /// Replaces any earlier future system; GetFutureSystem throws RealError until this has run
        /// at least once.
        /// </summary>
        public override void CreateFutureSystem(IMacroExpander macroExpander, SecurityIdentifier machineSid)
        {
            futureSystem = new FutureSystem(macroExpander, machineSid);
        }

        public override IFutureSystem GetFutureSystem()
        {
            CheckSingleton<IFutureSystem>(futureSystem);
            return futureSystem;
        }

        public override uint GetProgressPercent(DesktopSupplementState state, DesktopTransferProgress progress)
        {
            return DesktopTransferProgress.GetProgressPercent(state, progress);
        }

        /// <summary>
        /// Always returns false, so any caller comparing two PvdInfo values treats them as
        /// different.
        /// </summary>
        public override bool PvdInfoAreEquivalent(PvdInfo x, PvdInfo y)
        {
            return false;
        }

        /// <summary>
        /// Atomically stores value in location1 only if it currently refers to comparand, and
        /// returns the reference held before the call. For example, with location1 == a,
        /// CompareExchange(ref location1, b, a) stores b and returns a.
        /// </summary>
        public override object CompareExchange(ref Object location1, Object value, Object comparand)
        {
            return System.Threading.Interlocked.CompareExchange(ref location1, value, comparand);
        }

        public override SecurityProducts CollectSecurityProducts()
        {
            return SecurityProductCatalog.Collect();
        }

        public override IScrambler CreateScrambler()
        {
            return new Scrambler();
        }

        public override ValidationData CollectValidationData()
        {
            return ValidationDataCollector.CollectValidationData();
        }

        /// <summary>
        /// Allocates unmanaged memory for a copy of the string; each pointer obtained here must
        /// later be released with FreeHGlobal.
        /// </summary>
        public override IntPtr StringToHGlobalUni(string s)
        {
            return Marshal.StringToHGlobalUni(s);
        }

        public override void FreeHGlobal(IntPtr hglobal)
        {
            Marshal.FreeHGlobal(hglobal);
        }

        public override object PtrToStructure(IntPtr ptr, Type structureType)
        {
            return Marshal.PtrToStructure(ptr, structureType);
        }

        /// <summary>
        /// Gives 4 in a 32-bit process and 8 in a 64-bit one.
        /// </summary>
        public override int IntPtrSize()
        {
            return IntPtr.Size;
        }

        public override bool InDomain()
        {
            return DomainHealth.InDomain();
        }

        public override bool TrustedChannel()
        {
            return DomainHealth.TrustedChannel();
        }

        /// <summary>
        /// Builds the map from the manifest on every call; it does not read the offlineFileMap
        /// singleton.
        /// </summary>
        public override Dictionary<long, ManifestNode> DeserializeOfflineFileMap(IManifest streamingManifest)
        {
            return OfflineFileMap.Deserialize(streamingManifest);
        }

        public override string XpLicenseDescription(string pid)
        {
            return OSLicenseType.GetFriendlyName(pid);
        }

        public override ManifestNode GetNodeFromManifest(IStreamingManifest manifest, string path)
        {
            return ManifestUtils.GetNodeFromManifest(manifest, path);
        }

        public override OfficeLicenseStatus[] CollectOfficeLicenseStatus()
        {
            return OfficeLicenseCensus.Collect();
        }

        public override void PreventSystemSleep(string shouldPreventConfigKey)
        {
            SleepDeprivation.PreventSystemSleep(shouldPreventConfigKey);
        }

        public override void AllowSystemSleep()
        {
            SleepDeprivation.AllowSystemSleep();
        }

        public override void CreateFileOpenersAndTranslators(out List<IFileOpener> fileOpeners, out List<IPathTranslator> pathTranslators, out List<FileSystemId> fileSystems)
        {
            MetaDataDisseminator.CreateFileOpenersAndTranslators(out fileOpeners, out pathTranslators, out fileSystems);
        }

        /// <summary>
        /// Changes the variable for the current process only; a null value removes it.
        /// </summary>
        public override void SetEnvironmentVariable(string variable, string value)
        {
            Environment.SetEnvironmentVariable(variable, value);
        }

        public override void PreserveOffstageMeta(string realPath, string offstageAreaPath)
        {
            DataDirCreator.PreserveOffstageMeta(realPath, offstageAreaPath);
        }

        public override void ForceShortName(string path, string shortName)
        {
            ShortNameEnforcer.ForceShortName(path, shortName);
        }

        public override IFoulSnitch GetFoulSnitch()
        {
            CheckSingleton<IFoulSnitch>(foulSnitch);
            return foulSnitch;
        }

        public override EfsInfo QueryEfsUsers(string path)
        {
            return EfsUtils.QueryEfsUsers(path);
        }

        public override CertificateBundle CollectCertificateBundle()
        {
            return Philatelist.CollectCertificateBundle();
        }

        public override CertificateItem FetchCertificateData(string certificatePath)
        {
            return Philatelist.FetchCertificateData(certificatePath);
        }

        public override void FinalizeEncryptionStatus(string path, ManifestNode manifestNode, ICertificateStore certificateStore)
        {
            EfsScarecrow.FinalizeEncryptionStatus(path, manifestNode, certificateStore);
        }

        public override void AddUserToEfsFile(string path, SecurityIdentifier sid, byte[] certificateBlob)
        {
            EfsUtils.AddUserToEfsFile(path, sid, certificateBlob);
        }

        public override void RemoveUserFromEfsFile(string path, List<byte[]> hashBlobs)
        {
            EfsUtils.RemoveUserFromEfsFile(path, hashBlobs);
        }

        public override int GetLsassProcessId()
        {
            return ProcessInformation.GetLsassProcessId();
        }

        public override List<uint> GetSafeListProcessesIds()
        {
            return ProcessInformation.GetStreamingSafePids();
        }

        public override List<uint> GetFailListProcessesIds()
        {
            return ProcessInformation.GetStreamingFailPids();
        }

        public override ICertificateStore CreateCertificateBundleMap(CertificateBundle bundle)
        {
            return new CertificateBundleMap(bundle);
        }

        public override CertificateBundle CreateEmptyCertificateBundle()
        {
            return CertificateBundle.CreateEmptyBundle();
        }

        /// <summary>
        /// Returns the cache created by the singleton set; the same object that CreateAgent gave to
        /// the agent.
        /// </summary>
        public override ILocalFilesCacheIndexer GetAgentLocalFilesCacheIndexer()
        {
            return agentLocalFilesCache;
        }

        public override IEnumerable<CertificateItem> CollectCertificates()
        {
            return CertificateCollector.CollectCertificates();
        }

        public override void ImportCertificatesToTrusted(CertificateItem[] items)
        {
            CertificateImporter.ImportCertificatesToTrusted(items);
        }

        public override SecurityIdentifier TranslateDisplayName(string displayName)
        {
            return EfsUtils.SafeTranslateDisplayName(displayName);
        }

        public override string GetSystemBase64EfsHash()
        {
            return systemBase64EfsHash;
        }

        public override bool IsEfsCertificate(byte[] data)
        {
            return CertificateCollector.IsEfsCertificate(data);
        }

        /// <summary>
        /// Wraps every matching process, and returns an empty array when no process has that name.
        /// </summary>
        public override IProcess[] GetProcessesByName(string friendlyName)
        {
            Process[] realProcesses = Process.GetProcessesByName(friendlyName);
            var returnProcesses = new List<RealProcess>();
            foreach (Process process in realProcesses)
            {
                returnProcesses.Add(new RealProcess(process));
            }
            return returnProcesses.ToArray();
        }

        public override void GetControllerHardwareIdsForDrive(char drive, out string busDescription, out string busService, out string[] busIds, out string controllerDescription,
            out string controllerService, out string[] controllerIds)
        {
            UtilityWrapper.GetControllerHardwareIdsForDrive(drive, out busDescription, out busService, out busIds,
                out controllerDescription, out controllerService, out controllerIds);
        }

        public override string GetDriveBus(char drive)
        {
            return VolumeFilter.GetDriveBus(drive);
        }

        public override void EvictWindowsOldAfterBoot(IPivotDrafter pivotDrafter)
        {
            Taxidermist.EvictWindowsOldAfterBoot(pivotDrafter);
        }

        public override IDeployImageOperationParams CreateMigrationOperationParams()
        {
            return new MigrationOperationParams();
        }

        public override IDeployImageOperationParams CreateProvisioningOperationParams()
        {
            return new ProvisioningOperationParams();
        }

        public override void FixScriptDirectorySecurity(IPivotDrafter pivotDrafter)
        {
            Porter.FixScriptDirectorySecurity(pivotDrafter);
        }

        /// <summary>
        /// External credentials go to the desktop service, and the sid is not used on that path.
        /// Every other type goes to autoCvdCreation, which only CreateSingletons creates, and
        /// calling this before CreateDesktopService throws NullReferenceException on the External
        /// path.
        /// </summary>
        public override void SupplyCredentials(string sid, string userName, string password, AuthenticateType type)
        {
            if (type == AuthenticateType.External)
            {
                desktopService.ExternalAuthenticate(userName, password);
            }
            else
            {
                autoCvdCreation.SupplyCredentials(sid, userName, password, type);
            }
        }

        /// <summary>
        /// webAccessActivation is created only by CreateSingletons, so this throws
        /// NullReferenceException under the other sets.
        /// </summary>
        public override void CheckWebAccessActivation(string sid)
        {
            webAccessActivation.CheckWebAccessActivation(sid);
        }

        public override ISetDriverLibraryOperation CreateSetDriverLibraryOperation()
        {
            return new SetDriverLibraryOperation();
        }

        public override IUploadOperation CreateUploadOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
        {
            return new UploadOperation(desktopService, steady, container);
        }

        public override ISteadyState GetSteadyState()
        {
            CheckSingleton<ISteadyState>(theSteadyState);
            return theSteadyState;
        }

        public override void RunScriptsInDriverLibrary(string op, string pattern, MajorCode eventCode)
        {
            ErrandRunner.RunScriptsInDriverLibrary(op, pattern, eventCode);
        }

        public override ISysreportOperation CreateSysreportOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
        {
            return new SysreportOperation(desktopService, steady, container);
        }

        public override ILayerRecordingOperation CreateLayerRecordingOperation()
        {
            return new LayerRecordingOperation();
        }

        public override ILiveAppDeliveryOperation CreateLiveAppDeliveryOperation()
        {
            return new LiveAppDeliveryOperation();
        }

        public override IManifestOps CreateManifestOps()
        {
            return new ManifestOps();
        }

        public override K[] SubtractArrays<K>(K[] newArray, K[] oldArray)
        {
            return ArrayComparer.SubtractArrays(newArray, oldArray);
        }

        /// <summary>
        /// Passes the shared nativeFileOpener field, so the hybrid file system is only as ready as
        /// that field.
        /// </summary>
        public override IHybridFileSystem CreateHybridFileSystem()
        {
            return new HybridFileSystem(nativeFileOpener);
        }

        public override void SubtractRegistryHivesInPlace(string newHive, string oldHive, IHiveSieve hiveSieve)
        {
            RegistryShears.Shear(newHive, oldHive, hiveSieve);
        }

        public override bool IsBiInChangeSet(IContainer container)
        {
            return ChangesetCalculator.IsBiInChangeSet(container);
        }

        public override ImageIdentifier[] GetLayersChangeSet(IContainer container)
        {
            return ChangesetCalculator.GetLayersChangeSet(container);
        }

        public override MachineInventory CollectDeltaMachineInventory()
        {
            return LayerRecordingOperation.CollectDeltaMachineInventory();
        }

        public override ValidationData CollectDeltaValidationData()
        {
            return LayerRecordingOperation.CollectDeltaValidationData();
        }

        /// <summary>
        /// A new HardLinkMolder per call; the next method also creates its own, so no molder state
        /// is shared between the two calls.
        /// </summary>
        public override HardLinkVolumeMap CalculateTotalImageHardLinkMap(
            IBaseImageIngredients imageIngredients, bool treatBaseLayerAsMachine)
        {
            return new HardLinkMolder().CalculateTotalImageHardLinkMap(
                imageIngredients, treatBaseLayerAsMachine);
        }

        public override void CalculateHardLinkDelta(HardLinkVolumeMap desiredHardLinkMap, string logPrefix)
        {
            new HardLinkMolder().CalculateHardLinkDelta(desiredHardLinkMap, logPrefix);
        }

        public override void CreateEmptyRegistryHive(string filePath)
        {
            EmptyHive.CreateEmptyHive(filePath);
        }

        public override bool ShouldPerformLayerChanges(IContainer container)
        {
            return ChangesetCalculator.ShouldPerformLayerChanges(container);
        }

        public override void UpdateCredentialProvider(DesktopServiceStatus status)
        {
            CredentialProviderClient.UpdateStatus(status);
        }

        public override byte[] GetCredentialProviderStatusBuffer(DesktopServiceStatus status)
        {
            return CredentialProviderClient.GetStatusBuffer(status);
        }

        public override void ReEncryptDirectoriesForVista(IStreamingManifest manifest)
        {
            EncryptionFix.Fix(manifest);
        }

        public override IRestoreOperation CreateRestoreOperation(IDesktopService desktopService, ISteadyState steadyState, IContainer container)
        {
            return new RestoreOperation(desktopService, steadyState, container);
        }

        public override void SetRegistryValue(IntPtr key, string subkeyPath, NativeRegistryValue value)
        {
            RegistryTools.SetRegistryValue(key, subkeyPath, value);
        }

        public override ISignatureMap GetSignatureMap()
        {
            CheckSingleton<ISignatureMap>(signatureMap);
            return signatureMap;
        }

        public override IWMIFixer GetWMIFixer()
        {
            CheckSingleton<IWMIFixer>(wmiFixer);
            return wmiFixer;
        }

        /// <summary>
        /// Casts the default log4net repository to a Hierarchy and returns the name of the root
        /// logger's level, for example "DEBUG" or "INFO".
        /// </summary>
        public override string GetLogLevelName()
        {
            log4net.Repository.Hierarchy.Hierarchy repository = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            return repository.Root.Level.Name;
        }

        public override List<string> CollectSubKeyNamesRecursively(string parentKeyPath)
        {
            // A predicate that accepts every key name, so this overload collects all subkeys
            // beneath the parent.
            Func<string, bool> keyStringOkay = s => true;
            return RegistryTools.CollectSubKeyNamesRecursively(parentKeyPath, keyStringOkay);
        }

        public override List<string> CollectSubKeyNamesRecursively(string parentKeyPath, Func<string, bool> predicate)
        {
            return RegistryTools.CollectSubKeyNamesRecursively(parentKeyPath, predicate);
        }

        public override bool FixVss()
        {
            return VssRenovator.FixVss();
        }

        public override string GetHashForInstalledComponents()
        {
            return CensusTaker.GetHashForInstalledComponents();
        }

        /// <summary>
        /// Builds a System.Threading.Timer directly: callback first runs after dueTime ms and then
        /// every period ms. For example, (0, 1000) fires at once and then each second. The caller
        /// must keep the returned Timer referenced, since an unreferenced timer can be
        /// garbage-collected.
        /// </summary>
        public override System.Threading.Timer SetTimer(int dueTime, int period, Action callback)
        {
            System.Threading.TimerCallback tcb = (o) => { callback(); };
            return new System.Threading.Timer(tcb, null, dueTime, period);
        }

        /// <summary>
        /// A new repository is created for each save and for each send; no repository object is
        /// kept between calls.
        /// </summary>
        public override void SaveUnsentEvent(SingleEvent saveEvent)
        {
            UnsentEventsRepository unsentEventsRepository = new UnsentEventsRepository();
            unsentEventsRepository.SaveUnsentEvent(saveEvent);
        }

        public override void SendSavedEvents()
        {
            UnsentEventsRepository unsentEventsRepository = new UnsentEventsRepository();
            unsentEventsRepository.SendSavedEvents();
        }

        /// <summary>
        /// Reads the configuration field directly without CheckSingleton. When
        /// "dataProtectionEnabled" is true the data-protection strategy is returned, and otherwise
        /// the empty strategy.
        /// </summary>
        public override IUploadOperationStrategy CreateUploadOperationStrategy()
        {
            if (configuration.GetConfigBool("dataProtectionEnabled"))
            {
                return new DataProtectionUploadOperationStrategy();
            }
            return new EmptyUploadOperationStrategy();
        }

        public override IDownloadImageOperation CreateDownloadImageOperation(IDesktopService desktopService, ISteadyState steadyState, IContainer container)
        {
            return new DownloadImageOperation(desktopService, steadyState, container);
        }

        public override IMigrationOperation CreateMigrationOperation(IDesktopService desktopService, ISteadyState steadyState, IContainer container)
        {
            return new MigrationOperation(desktopService, steadyState, container);
        }

        /// <summary>
        /// Directory.GetFiles throws DirectoryNotFoundException when path does not exist, instead
        /// of returning an empty array.
        /// </summary>
        public override string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }

        public override InfInfo ParseInf(string path)
        {
            InfParser infParser = new InfParser();
            return infParser.Parse(path);
        }

        public override void ReconfigureLogging()
        {
            LogBook.ReconfigureLogging();
        }

        public override DriverBundle CollectDriverBundle()
        {
            DriverBundleCensus driverBundleCensus = new DriverBundleCensus();
            return driverBundleCensus.CollectDriverBundle();
        }

        public override string GetSystemPartitionPathVistaOrHigher()
        {
            return UtilityWrapper.GetSystemPartitionPathVistaOrHigher();
        }

        public override bool IsX64Cpu()
        {
            return UtilityWrapper.IsX64();
        }

        public override void RebuildWindowsSearchIndex()
        {
            WindowsSearchIndexRebuilder.RebuildIndex();
        }

        public override void LiveDeliverDeltaFiles()
        {
            AppSuffuser.LiveDeliver();
        }

        public override void LiveCommitBiAndCvd()
        {
            LiveAppDeliveryOperation.LiveCommitBiAndCvd();
        }

        public override void LinkAppFromLocalDisk()
        {
            VirtualDiskWelder.LinkApp();
        }

        public override void FixPoliciesSymbolicLink()
        {
            Porter.FixWow6432NodePoliciesLink();
        }

        public override void LoadDriverStoreLib(string libraryPath)
        {
            OfflineDriverInstaller.LoadDriverStoreLib(libraryPath);
        }

        public override void OfflineInstallDriverPackage(string volumeRootPath, string infPath, bool isInbox, bool is64)
        {
            OfflineDriverInstaller.OfflineInstallDriverPackage(volumeRootPath, infPath, isInbox, is64);
        }

        public override void OfflineUninstallDriverPackage(
            string volumeRootPath, string infInOfflineFileRepository, bool isInbox)
        {
            OfflineDriverInstaller.OfflineUninstallDriverPackage(
                volumeRootPath, infInOfflineFileRepository, isInbox);
        }

        public override void OfflinePublishInboxDriver(string volumeRootPath, string infInOfflineFileRepository)
        {
            OfflineDriverInstaller.OfflinePublishInboxDriver(
                volumeRootPath, infInOfflineFileRepository);
        }

        public override void OfflineUnpublishInboxDriver(string volumeRootPath, string infInOfflineFileRepository)
        {
            OfflineDriverInstaller.OfflineUnpublishInboxDriver(
                volumeRootPath, infInOfflineFileRepository);
        }

        public override void RunShutdownActions(CommitOperation? commitOperation, ShutdownType shutdownType)
        {
            CrepuscularActions.OnShutdown(commitOperation, shutdownType);
        }

        public override void LogHivesOnShutdown()
        {
            LogBook.LogHivesOnShutdown();
        }

        /// <summary>
        /// Guarded: only CreateSingletons creates this object.
        /// </summary>
        public override IDeltaMCRepellant GetDeltaMCRepellant()
        {
            CheckSingleton<IDeltaMCRepellant>(deltaMCRepellant);
            return deltaMCRepellant;
        }

        public override void ValidateVssHives()
        {
            VssHiveValidator validator = new VssHiveValidator();
            validator.ValidateVssHives();
        }

        public override string GetRegistryStringValue(IntPtr key, string subkeyPath, string valueName)
        {
            return RegistryTools.GetRegistryStringValue(key, subkeyPath, valueName);
        }

        /// <summary>
        /// Uses the address from viewConfigClient when that client reports its server configuration
        /// as available, and otherwise falls back to the "serverAddress" configuration string.
        /// </summary>
        public override string GetServerAddress()
        {
            var viewConfigClient = new ViewAgentMirageConfiguration();
            if (viewConfigClient.MirageServerConfigAvailable)
            {
                return viewConfigClient.MirageServerAddress;
            }
            // Goes through the guarded GetConfiguration, so the fallback throws RealError if no
            // singleton set created configuration.
            return GetConfiguration().GetConfigString("serverAddress");
        }

        public override void CloneValues(string sourceKeyPath, string targetKeyPath)
        {
            ValueCloner.CloneValues(sourceKeyPath, targetKeyPath);
        }

        public override void CloneSubtree(string sourceKeyPath, string targetKeyPath)
        {
            ValueCloner.CloneSubtree(sourceKeyPath, targetKeyPath);
        }

        public override void CloneSubtree(IntPtr key, string sourceKeyPath, string targetKeyPath)
        {
            ValueCloner.CloneSubtree(key, sourceKeyPath, targetKeyPath);
        }

        public override void CloneValue(string sourceKeyPath, string targetKeyPath, string valueName)
        {
            ValueCloner.CloneValue(sourceKeyPath, targetKeyPath, valueName);
        }

        public override void CloneValue(IntPtr key, string sourceKeyPath, string targetKeyPath, string valueName)
        {
            ValueCloner.CloneValue(key, sourceKeyPath, targetKeyPath, valueName);
        }

        public override IHiveSieve CreateEmptyHiveSieve()
        {
            return new EmptyHiveSieve();
        }

        public override int GetManagedThreadId()
        {
            return System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public override void CleanWindowsUpdates()
        {
            WindowsUpdateCleaner.Clean();
        }

        public override void ScrubRegistryChanges()
        {
            RegistryChangesScrubber.Scrub();
        }

        /// <summary>
        /// Set in the constructor and never replaced elsewhere, unlike the registry quit event
        /// returned below.
        /// </summary>
        public override IQuitEvent GetQuitEvent()
        {
            return quitEvent;
        }

        public override IQuitEvent GetRegistryQuitEvent()
        {
            return quitRegistryEvent;
        }

        public override IConnecteur GetConnecteur()
        {
            CheckSingleton<IConnecteur>(connecteur);
            return connecteur;
        }

        public override IConnecteur CreateConnecteur()
        {
            connecteur = new Connecteur();
            return connecteur;
        }

        /// <summary>
        /// Unguarded: returns null under the app-stack, QA and shimmy sets, which never create
        /// statistics.
        /// </summary>
        public override IDesktopStatistics GetDesktopStatistics()
        {
            return desktopStatistics;
        }

        public override string CalculateHashForRegistrySubkeys(string[] subkeys)
        {
            return RegistrySubkeysHash.CalculateHashForKeys(subkeys);
        }

        public override bool IsPersistentVssSupportedAndEnabled()
        {
            return PersistentVssSolidifier.IsPersistentVssSupportedAndEnabled();
        }

        /// <summary>
        /// GetPersistentVssSolidifier returns null until this has run.
        /// </summary>
        public override void CreatePersistentVssSolidifier()
        {
            persistentVssSolidifier = new PersistentVssSolidifier();
        }

        public override IPersistentVssSolidifier GetPersistentVssSolidifier()
        {
            return persistentVssSolidifier;
        }

        public override bool GetPersistentVssInfo(out string snapshotSetId, out VSS_VOLUME[] volumes)
        {
            return PersistentVssSolidifier.GetPersistentVssInfo(out snapshotSetId, out volumes);
        }

        public override IVssApi GetVssApi()
        {
            return new VssApi();
        }

        public override IVssSnapshotTaker GetVssSnapshotTaker(VSS_VOLUME[] volumes, bool forceSystemProvider, bool persistent)
        {
            return new VssSnapshotTaker(volumes, forceSystemProvider, persistent);
        }

        public override INoSignaturePredicateWithDeleteSanity CreateNoSignaturePredicateWithDeleteSanity()
        {
            return new NoSignaturePredicateWithDeleteSanity();
        }

        public override IVmInstanceIdentifier GetVmInstanceIdentifier()
        {
            return new VmInstanceIdentifier();
        }

        public override string GetWinPeVersion()
        {
            return Ralsalia.Desktop.Common.OsVersionInformation.GetWindowsPeVersion();
        }

        /// <summary>
        /// Always returns false here.
        /// </summary>
        public override bool IsBareMetalMirage()
        {
            return false;
        }

        /// <summary>
        /// Only PowerLineStatus.Offline counts as battery power; Online and Unknown both return
        /// false.
        /// </summary>
        public override bool IsUsingBatteryPower()
        {
            return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
        }

        public override bool IsWePos()
        {
            return OsVersionInformation.IsWePos();
        }

        public override bool IsPosReady2009()
        {
            return OsVersionInformation.IsPosReady2009();
        }

        public override IManagementObject CreateManagementObject(ManagementScope scope, string path)
        {
            return RealManagementObject.CreateObject(scope, path);
        }

        public override IWMIObject CreateWmiObject(object inner)
        {
            return new RealWMIObject((ManagementBaseObject)inner);
        }

        public override void RunPostOperationExternalTools(CommitOperation commitOperation)
        {
            // Do nothing
        }

        public override void RunPivotInline()
        {
            // Do nothing
        }
        public override IFileOpener CreateFileOpenerWithPstSupport(IFileOpener innerOpener)
        {
            return new FileOpenerWithPstSupport(innerOpener);
        }

        public override IInstallationDetails GetInstallationDetails(string hivePrefix)
        {
            return new InstallationDetails(hivePrefix);
        }

        public override IBcdWmiUtils CreateBcdWmiUtils()
        {
            return new BcdWmiUtils();
        }

        public override IManagementClass CreateManagementClass(string scope, string path)
        {
            return RealManagementClass.Create(scope, path);
        }

        /// <summary>
        /// Returns an empty array, so callers iterating the result do nothing.
        /// </summary>
        public override PhysicalDisk[] CollectPhysicalDisks()
        {
            return new PhysicalDisk[0];
        }

        public override IStorageWmiUtils GetStorageWmiUtils()
        {
            return new StorageWmiUtils();
        }

        public override void SetupEnvironmentForDownload()
        {
            //Do nothing
        }

        /// <summary>
        /// Always returns true, so every fixed drive passed in is collected.
        /// </summary>
        public override bool ShouldCollectFixedDriveInfo(IDriveInfo info)
        {
            return true;
        }

        /// <summary>
        /// Local time, unlike UtcNow above; values from the two differ by the machine's UTC offset.
        /// </summary>
        public override DateTime DateTimeNow()
        {
            return DateTime.Now;
        }

        public override bool IsServerOs()
        {
            return OsVersionInformation.IsServerOs();
        }

        public override void GenerateBiHivesForLayersWithoutBi()
        {
            new BeeNuc().GenerateHives();
        }

        public override IPathTranslator CreateBeeNucPathTranslator()
        {
            return new BeeNucPathTranslator();
        }

        public override void CopyDefaultPolicyToDataDir()
        {
            PolicyPlacer.CopyDefaultPolicyToDataDir();
        }

        public override IImageIngredients CreateNoBiImageIngredients()
        {
            var spawner = new HollowBaseImageSpawner();
            return spawner.Spawn();
        }

        public override ISieve IntersectSieves(ISieve[] sieves)
        {
            return new IntersectCombinationSieve(sieves);
        }

        public override ISieve CreateComplementarySieve(ISieve sieve)
        {
            return new ComplementarySieve(sieve);
        }

        /// <summary>
        /// Builds the result through CreateEphemeralManifest, not the EphemeralManifest constructor
        /// that SumManifestStreaming uses; the summing call itself is the same.
        /// </summary>
        public override IStreamingManifest SumManifestToEphemeral(IStreamingManifest manifest, IStreamingManifest delta)
        {
            IEphemeralManifest result = CreateEphemeralManifest();

            ManifestOperations.SumManifestDelta(result.Writer, manifest, delta, null);

            return result.Reader;
        }

        /// <summary>
        /// Applies the removal of deleted entries from delta to manifest, writing into a new
        /// ephemeral manifest whose Reader is returned.
        /// </summary>
        public override IStreamingManifest RemoveDeletedFromManifestToEphemeral(IStreamingManifest manifest, IStreamingManifest delta)
        {
            IEphemeralManifest result = CreateEphemeralManifest();

            ManifestOperations.RemoveDeletedManifestDelta(result.Writer, manifest, delta);

            return result.Reader;
        }

        public override IStreamingManifest DeltaManifestToEphemeral(IStreamingManifest newer, IStreamingManifest older)
        {
            IEphemeralManifest result = CreateEphemeralManifest();
            ManifestOperations.DeltaManifest(result.Writer, newer, older);
            return result.Reader;
        }

        public override IStreamingManifest PruneWithLineageToEphemeral(
            IStreamingManifest manifest, ManifestOperations.NodeTestPredicate predicate, bool removeRoot)
        {
            IEphemeralManifest result = CreateEphemeralManifest();

            ManifestOperations.PruneWithLineage(result.Writer, manifest, predicate, removeRoot);
            return result.Reader;
        }

        public override IStreamingManifest PruneFromManifestToEphemeral(
            IStreamingManifest manifest, ManifestOperations.NodeTestPredicate prunePredicate)
        {
            IEphemeralManifest result = CreateEphemeralManifest();

            ManifestOperations.PruneFromManifest(result.Writer, manifest, prunePredicate);
            return result.Reader;
        }

        /// <summary>
        /// Same transformation as CompleteNopEntries, but the ephemeral manifest comes from the
        /// factory method.
        /// </summary>
        public override IStreamingManifest CompleteNopEntriesToEphemeral(
            IStreamingManifest target, IStreamingManifest source)
        {
            IEphemeralManifest result = CreateEphemeralManifest();
            ManifestOperations.ModifyManifest(result.Writer, target, new MatchMaker(source).MatchNopNode);
            return result.Reader;
        }

        /// <summary>
        /// The single factory that all the ...ToEphemeral methods use for their result manifests.
        /// </summary>
        public override IEphemeralManifest CreateEphemeralManifest()
        {
            return EphemeralManifest.CreateEphemeralManifest();
        }

        public override ISieve CreateDllRedeemerSieve(IImageIngredients cvd, IImageIngredients[] previousLayers)
        {
            return new DllRedeemerSieve(cvd, previousLayers);
        }

        public override ISetupApi CreateSetupApi()
        {
            return new Ralsalia.Common.DesktopUtils.SetupApi();
        }

        public override string ParsePlatform(string platform)
        {
            return InfParser.ParsePlatform(platform);
        }

        public override IStreamingManifest CleanConflictingShortNames(
            IStreamingManifest newManifest, IStreamingManifest oldManifest)
        {
            return ShortnameCleaner.CleanConflictingShortNames(newManifest, oldManifest);
        }

        public override IManifest CreateManifest()
        {
            return new Ralsalia.Common.Manifest.Manifest();
        }

        public override byte[] ExtractCertificateRawData(byte[] fullCertificate)
        {
            return CertificateBundleMap.ExtractCertificateRawData(fullCertificate);
        }

        public override void UpdateNotificationPersistentConfiguration()
        {
            NotifierPersistence.UpdateNotificationPersistentConfiguration();
        }

        public override bool NeedDayZero(IContainer container)
        {
            return ContainerLore.NeedDayZero(container);
        }

        public override string FilterInvalidSurrogateCharacters(string input)
        {
            return XmlUtils.FilterInvalidSurrogateCharacters(input);
        }

        /// <summary>
        /// Reads the cached status kept by the license board; CreateLicenseBoard must have run
        /// first or CheckSingleton throws RealError. CollectWindowsLicenseStatus builds a fresh
        /// status instead.
        /// </summary>
        public override WindowsLicenseStatus GetCachedWindowsLicenseStatus()
        {
            CheckSingleton<LicenseBoard>(licenseBoard);
            return licenseBoard.GetWindowsLicenseStatus();
        }

        public override void CreateLicenseBoard()
        {
            licenseBoard = new LicenseBoard();
        }

        public override WindowsLicenseStatus CollectWindowsLicenseStatus()
        {
            return WindowsLicenseCensus.BuildWindowsLicenseStatus();
        }

        public override void DeleteSuperflousUpgradeLogs()
        {
            UpgradeLeftoversModerator.DeleteSuperflousUpgradeLogs();
        }

        public override void DeleteSuperflousUpgradeBundles()
        {
            UpgradeLeftoversModerator.DeleteSuperflousUpgradeBundles();
        }

        public override IWindowsUpdateInterviewer GetWindowsUpdateInterviewer()
        {
            return new WindowsUpdateInterviewer();
        }

        public override IStagingPathMangler CreateStagingPathMangler()
        {
            return new StagingPathMangler();
        }

        public override IEnumerable<IPendingWindowsUpdate> GetPendingWindowsUpdates()
        {
            return new WindowsUpdateSearcher().SafeGetPendingWindowsUpdates();
        }

        /// <summary>
        /// A new pruner per call, bound to the delete list and the layer capture sieve; Prune
        /// returns the result.
        /// </summary>
        public override HiveDeleteList PruneFromDeleteList(HiveDeleteList deleteList, IHiveSieve layerCaptureSieve)
        {
            DeleteListPrunnerForAppWithoutBase prunner = new DeleteListPrunnerForAppWithoutBase(deleteList, layerCaptureSieve);
            return prunner.Prune();
        }

        public override IStreamingManifest DeltaForLayerRecording(IStreamingManifest newer, IStreamingManifest older)
        {
            return DeltaForLayerCaptureOp.DeltaManifest(newer, older);
        }

        public override IBranchReflectorAnomalyMonitor GetBranchReflectorAnomalyMonitor()
        {
            CheckSingleton<IBranchReflectorAnomalyMonitor>(brAnomalyMonitor);
            return brAnomalyMonitor;
        }

        public override string Rebrand(string message)
        {
            return Notification.Brand.Rebrand(message);
        }
    }
}
