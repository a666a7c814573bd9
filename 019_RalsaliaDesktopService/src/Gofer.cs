/*
 * Gives the desktop service blocking access to an asynchronous agent. Each public method starts
 * one agent call with the callback of a fresh AsyncCallContext, waits on it, and turns a
 * non-success server status into a GoferException. Manifest calls stream the reply into a fixed
 * temporary file and then read that file back; BI manifests are first looked up in the manifest
 * cache and are stored there after a download. Typed objects come through GetCvdObject or
 * GetBiObject, which can map FileNotFound to null and record what arrived in the LogBook. Policies
 * stay in an in-memory dictionary until CleanCache empties it.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Every agent reply is awaited before a method returns, so callers get synchronous results on
    /// their own thread.
    /// </summary>
    public class Gofer : IGofer
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Gofer));

        /// <summary>
        /// Resolved once per instance. The temp manifest paths come from pathLore, and every
        /// download stream is opened through win32FileSystem.
        /// </summary>
        private IPathLore pathLore = T.Self.GetPathLore();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        /// <summary>
        /// Subfolder names under which LogBook records fetched CVD objects, BI objects and
        /// policies.
        /// </summary>
        private const string CvdObjectsSubfolder = "CvdObjects";
        private const string BiObjectsSubfolder = "LayerObjects";
        private const string PolicySubfolder = "Policy";

        /// <summary>
        /// Looks in the cache first, and a null from Lookup means a miss. On a miss the manifest is
        /// downloaded to the temp path and Store is given that file. The path Store returns, not
        /// the temp path, is the one that gets read. A failed download throws GoferException before
        /// anything is stored.
        /// </summary>
        public IStreamingManifest GetBiManifest(ImageIdentifier biIdentifier)
        {
            var imageInfo = new ImageInfo(biIdentifier, ImageType.BI);
            IManifestCache cache = T.Self.GetManifestCache();
            string manifestPath = cache.Lookup(imageInfo);
            if (manifestPath == null)
            {
                logger.DebugFormat("Could not find BI manifest {0} in the manifest cache, downloading...", imageInfo);
                string downloadedManifestPath = DownloadBiManifest(biIdentifier);
                manifestPath = cache.Store(imageInfo, downloadedManifestPath);
            }

            return T.Self.ReadStreamingManifestAndUpgradeIfNeeded(manifestPath);
        }

        private string DownloadBiManifest(ImageIdentifier biIdentifier)
        {
            string resultPath;
            // The inner using closes the stream before the status is checked, so the temp file is
            // already closed when its path is handed to cache.Store.
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                IFileStream biStream = null;
                using (biStream = win32FileSystem.CreateNonThrottledFileStream(pathLore.GetPath(SpecialPath.TempImageStreamingManifestPath)))
                {
                    Agent().GetBiManifest(biIdentifier, biStream, context.OnCallCompleted);
                    // Blocks until the agent's callback signals the context. Its boolean result is
                    // not checked here, unlike in Authenticate and ReportEvent.
                    context.WaitForCompletion(-1);
                }

                // On failure the temp file is left at its path and no path is returned.
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                // This is the same fixed temp path on every call, so a later download to it
                // replaces its content.
                resultPath = pathLore.GetPath(SpecialPath.TempImageStreamingManifestPath);
            }

            return resultPath;
        }

        /// <summary>
        /// Follows the same stream-then-read pattern as the BI download but uses no cache. Every
        /// call asks the agent for the manifest of mountPoint, writes it to the profile temp path
        /// and parses it with ReadManifest rather than the upgrading streaming reader.
        /// </summary>
        public IManifest GetProfileManifest(string mountPoint)
        {
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                IFileStream biStream = null;
                using (biStream = win32FileSystem.CreateNonThrottledFileStream(pathLore.GetPath(SpecialPath.TempProfileStreamingManifestPath)))
                {
                    Agent().GetProfileManifest(mountPoint, biStream, context.OnCallCompleted);
                    context.WaitForCompletion(-1);
                }

                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
            }

            // The read runs after the context is disposed and uses the path the agent's reply was
            // written into.
            return T.Self.ReadManifest(pathLore.GetPath(SpecialPath.TempProfileStreamingManifestPath));
        }

        /// <summary>
        /// Works like GetProfileManifest but for a machine image version. It uses its own temp
        /// path, so it does not overwrite a profile or BI download, and reads the file with the
        /// upgrading streaming reader.
        /// </summary>
        public IStreamingManifest GetMachineManifest(ImageVersion version)
        {
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                IFileStream cvdStream = null;
                using (cvdStream = win32FileSystem.CreateNonThrottledFileStream(pathLore.GetPath(SpecialPath.TempMachineStreamingManifestPath)))
                {
                    Agent().GetMachineManifest(version, cvdStream, context.OnCallCompleted);
                    context.WaitForCompletion(-1);
                }

                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
            }

            return T.Self.ReadStreamingManifestAndUpgradeIfNeeded(pathLore.GetPath(SpecialPath.TempMachineStreamingManifestPath));
        }

        /// <summary>
        /// Returns the string delivered by the callback. A successful status-only reply leaves
        /// ServerObject at its default, so the result is null.
        /// </summary>
        public string GetDomainJoinBlob()
        {
            string result = null;
            using (AsyncCallContext<string> context = new AsyncCallContext<string>())
            {
                Agent().GetDomainJoinBlob(context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                result = context.ServerObject;
            }
            return result;
        }

        /// <summary>
        /// FileNotFound is an expected outcome here and returns null without logging, while any
        /// other failure throws. The early return still disposes the context because it leaves the
        /// using block.
        /// </summary>
        public ImageArea GetMinimalSet()
        {
            ImageArea staticLoadList = null;
            using (AsyncCallContext<ImageArea> context = new AsyncCallContext<ImageArea>())
            {
                Agent().GetMinimalSet(context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (context.ServerStatus.ErrorCode == ServerError.Code.FileNotFound)
                {
                    return null;
                }

                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                staticLoadList = context.ServerObject;
            }

            // Recorded only on success, since the FileNotFound path returns before reaching this
            // line.
            LogBook.LogObject(CvdObjectsSubfolder, staticLoadList, "CVDObject-StaticMinimalSet");

            return staticLoadList;
        }

        /// <summary>
        /// Goes through the public GetCvdObject, so a missing file yields null instead of an
        /// exception.
        /// </summary>
        public DynamicMinimalSet GetDynamicMinimalSet()
        {
            return GetCvdObject<DynamicMinimalSet>("dynamicMinimalSet.xml");
        }

        /// <summary>
        /// Builds the log name by prefixing the file name, so "dynamicMinimalSet.xml" is logged as
        /// "CVDObject-dynamicMinimalSet.xml". It always treats FileNotFound as null.
        /// </summary>
        public T GetCvdObject<T>(string fileName) where T : class
        {
            string logFileName = string.Format("{0}{1}", "CVDObject-", fileName);
            return GetCvdObject<T>(fileName, logFileName, true);
        }

        /// <summary>
        /// The agent is given typeof(T) along with the file name. The reply arrives as object and
        /// is cast to T, so a non-null reply of another type throws InvalidCastException. With
        /// returnNullOnFileNotFound false, FileNotFound falls through to the GoferException below.
        /// </summary>
        private T GetCvdObject<T>(string fileName, string logFileName, bool returnNullOnFileNotFound) where T : class
        {
            T result = null;
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                Agent().GetCvdObject(fileName, typeof(T), context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (returnNullOnFileNotFound && context.ServerStatus.ErrorCode == ServerError.Code.FileNotFound)
                {
                    logger.InfoFormat("GetCvdObject<{0}>: server returned FileNotFound, returning null", typeof(T).Name);
                    return null;
                }
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
                
                result = (T)context.ServerObject;
            }

            // A null object from a successful call is still passed to LogBook.
            LogBook.LogObject(CvdObjectsSubfolder, result, logFileName);

            return result;
        }

        /// <summary>
        /// Counterpart of GetCvdObject for objects tied to one image: imageIdentifier is sent to
        /// the agent and its AsPath() is passed to the log call under the LayerObjects subfolder.
        /// FileNotFound is logged as a warning here, where the CVD path logs it as info.
        /// </summary>
        private T GetBiObject<T>(string fileName, string logFileName, ImageIdentifier imageIdentifier, bool returnNullOnFileNotFound) where T : class
        {
            T result = null;
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                Agent().GetBiObject(fileName, typeof(T), imageIdentifier, context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (returnNullOnFileNotFound && context.ServerStatus.ErrorCode == ServerError.Code.FileNotFound)
                {
                    logger.WarnFormat("GetBiObject<{0}>: server returned FileNotFound, returning null", typeof(T).Name);
                    return null;
                }
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                result = (T)context.ServerObject;
            }

            LogBook.LogObject(BiObjectsSubfolder, result, logFileName, imageIdentifier.AsPath());

            return result;
        }

        /// <summary>
        /// Maps each policy identifier to the last policy fetched for it. Access is guarded by
        /// locking the dictionary itself, and only CleanCache empties it.
        /// </summary>
        private Dictionary<PolicyIdentifier, DesktopPolicy> policyCache = new Dictionary<PolicyIdentifier, DesktopPolicy>();

        /// <summary>
        /// A cache hit returns without any agent call. The lock is released during the server round
        /// trip, so lookups by other threads are not blocked. A call that throws caches nothing.
        /// </summary>
        public DesktopPolicy GetPolicy(PolicyIdentifier policyIdentifier)
        {
            lock (policyCache)
            {
                if (policyCache.ContainsKey(policyIdentifier))
                {
                    logger.TraceFormat("Policy {0} is in the cache.", policyIdentifier);
                    return policyCache[policyIdentifier];
                }
            }

            DesktopPolicy policy = null;
            using (AsyncCallContext<DesktopPolicy> context = new AsyncCallContext<DesktopPolicy>())
            {
                Agent().GetPolicy(policyIdentifier, context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                policy = context.ServerObject;
            }

            lock (policyCache)
            {
                // Uses indexer assignment rather than Add, so if another thread stored the same
                // identifier in the meantime, this overwrites it instead of throwing
                // ArgumentException.
                policyCache[policyIdentifier] = policy;
            }

            // Only freshly fetched policies are recorded as LastPolicy; cache hits above return
            // before this line.
            LogBook.LogObject(PolicySubfolder, policy, "LastPolicy", policyIdentifier.AsPath());
            return policy;
        }

        /// <summary>
        /// Sends the caller's local PVD info together with the LastServerId from GetContainer(),
        /// and returns the server's PvdInfo, which is also written to the major-info log.
        /// </summary>
        public PvdInfo GetPvdInfo(PvdInfo localPvdInfo)
        {
            PvdInfo pvdInfo;
            using (AsyncCallContext<PvdInfo> context = new AsyncCallContext<PvdInfo>())
            {
                var server = new ServerInfo { Id = T.Self.GetContainer().LastServerId };
                Agent().GetCvd(context.OnCallCompleted, new LocalState(localPvdInfo, server));

                context.WaitForCompletion(-1);
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                pvdInfo = context.ServerObject;
                LogBook.LogMajorInfo("Got PvdInfo: {0}", pvdInfo);
            }
            return pvdInfo;
        }

        /// <summary>
        /// Returns the array delivered for the requested identifiers. The return inside the using
        /// still disposes the context.
        /// </summary>
        public BiInfo[] GetBiInfo(ImageIdentifier[] imageIdentifiers)
        {
            using (AsyncCallContext<BiInfo[]> context = new AsyncCallContext<BiInfo[]>())
            {
                Agent().GetBiInfo(imageIdentifiers, context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                return context.ServerObject;
            }
        }

        /// <summary>
        /// Authenticates the desktop against the server and returns the server's
        /// authentication info and status. Throws a TimeoutException if no answer
        /// arrives within an hour.
        /// </summary>
        public void Authenticate(ContainerCharacteristics characteristics, string serverHost, string username, string password, out AuthenticationInfo authInfo, out ServerError serverError)
        {
            using (AsyncCallContext<AuthenticationInfo> context = new AsyncCallContext<AuthenticationInfo>())
            {
                // Set before the agent call so that a callback arriving at once finds this
                // context. Because the holder is static, a later Authenticate replaces it, and any
                // callback after that goes to the newer context.
                AuthenticateCallContext.ContextSingleton = context;

                Agent().Authenticate(characteristics, AuthenticateCallContext.OnAuthenticate, serverHost, username, password);
                // The wait's false result is the only timeout signal. A failed server status is
                // not thrown as GoferException but handed back through serverError, alongside
                // whatever authInfo arrived.
                if (!context.WaitForCompletion(60 * 60 * 1000))
                {
                    throw new TimeoutException();
                }

                authInfo = context.ServerObject;
                serverError = context.ServerStatus;
            }
        }

        /// <summary>
        /// Routes the agent's authentication callback to whichever context Authenticate registered
        /// last.
        /// </summary>
        private static class AuthenticateCallContext
        {
            private static readonly ILogger logger = LogFactory.GetLogger(typeof(AuthenticateCallContext));

            /// <summary>
            /// Marked volatile so the callback thread reads the latest context set by Authenticate
            /// without extra locking.
            /// </summary>
            private static volatile AsyncCallContext<AuthenticationInfo> contextSingleton = null;
            public static AsyncCallContext<AuthenticationInfo> ContextSingleton
            {
                get { return contextSingleton; }
                set { contextSingleton = value; }
            }

            // In case background authentication timed out and a new Authenticate is awaiting,
            // a late callback might arrive when passing through this function, in this case we want
            // to mute the exception.
            public static void OnAuthenticate(ServerError error, AuthenticationInfo authInfo)
            {
                try
                {
                    ContextSingleton.OnCallCompleted(error, authInfo);
                }
                catch (Exception ex)
                {
                    logger.WarnFormat("OnAuthenticate Callback from Agent arrived, but original context no longer exists (probably connection timeout). Error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// After this, the next GetPolicy for each identifier asks the agent again.
        /// </summary>
        public void CleanCache()
        {
            lock (policyCache)
            {
                policyCache.Clear();
            }
        }

        /// <summary>
        /// Uploads obj to the agent under name and waits for the reply. Only the status matters;
        /// any object in the reply is ignored.
        /// </summary>
        public void SetObject(string name, object obj)
        {
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                Agent().SetCvdObject(name, obj, context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
            }
        }

        /// <summary>
        /// A missing macro dictionary is treated as an error: returnNullOnFileNotFound is false, so
        /// FileNotFound throws GoferException.
        /// </summary>
        public List<MacroExpansion> GetMacroDictionary()
        {
            return GetCvdObject<List<MacroExpansion>>("macroDictionary.xml", "CVDObject-CvdMacros", false);
        }

        /// <summary>
        /// Per-image variant that handles a missing file the same strict way.
        /// </summary>
        public List<MacroExpansion> GetMacroDictionary(ImageIdentifier image)
        {
            return GetBiObject<List<MacroExpansion>>("macroDictionary.xml", "CVDObject-BiMacros", image, false);
        }

        /// <summary>
        /// A missing store becomes an empty HardLinkStore, so callers never receive null; the
        /// per-image overload below does the same.
        /// </summary>
        public HardLinkStore GetHardLinkStore()
        {
            return GetCvdObject<HardLinkStore>("hardLinkStore.xml", "CVDObject-HardLinkStore", true) ?? new HardLinkStore();
        }

        public HardLinkStore GetHardLinkStore(ImageIdentifier image)
        {
            return GetBiObject<HardLinkStore>("hardLinkStore.xml", "CVDObject-BiHardLinkStore", image, true) ?? new HardLinkStore();
        }

        /// <summary>
        /// A missing inventory throws GoferException, and so does the per-image overload further
        /// down.
        /// </summary>
        public MachineInventory GetMachineInventory()
        {
            return GetCvdObject<MachineInventory>("machineInventory.xml", "CVDObject-MachineInventory", false);
        }

        /// <summary>
        /// Asks strictly, so FileNotFound arrives as a GoferException and is turned into an empty
        /// bundle. Every other status is rethrown with its original stack.
        /// </summary>
        public CertificateBundle GetCertificateBundle()
        {
            try
            {
                return GetCvdObject<CertificateBundle>("certificateBundle.xml", "CVDObject-CertificateBundle", false);
            }
            catch (GoferException gofEx)
            {
                if (gofEx.Status.ErrorCode == ServerError.Code.FileNotFound)
                {
                    return CertificateBundle.CreateEmptyBundle();
                }
                throw;
            }
        }

        public MachineInventory GetMachineInventory(ImageIdentifier image)
        {
            return GetBiObject<MachineInventory>("machineInventory.xml", "CVDObject-BiMachineInventory", image, false);
        }


        /// <summary>
        /// Returns null when the server reports FileNotFound.
        /// </summary>
        public DllProductId[] GetDllProductIds()
        {
            return GetCvdObject<DllProductId[]>("dllProductIds.xml", "CVDObject-DllProductIds", true);
        }

        /// <summary>
        /// Writes the agent's installer stream straight into path. The stream is closed before the
        /// status is checked, so on failure whatever was written stays at path.
        /// </summary>
        public void DownloadInstaller(string path)
        {
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                using (IFileStream stream = win32FileSystem.CreateNonThrottledFileStream(path))
                {
                    logger.InfoFormat("DownloadInstaller: starting to download installer to {0}", path);
                    Agent().DownloadInstaller(stream, context.OnCallCompleted);

                    context.WaitForCompletion(-1);
                }

                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
            }
        }

        public void ReportEvent(SingleEvent singleEvent)
        {
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                // The enum fields are cast by numeric value to the agent's event types. Instead of
                // the time itself, the offset of the event time from T.Self.UtcNow() is sent; an
                // event stamped two minutes before that value gives an offset of minus two
                // minutes.
                Agent().ReportEvent(
                    (Ralsalia.Common.Events.EventType) singleEvent.TypeCode,
                    (Ralsalia.Common.Events.EventSeverity) singleEvent.Severity,
                    singleEvent.ShortDescription,
                    singleEvent.LongDescription,
                    singleEvent.ExceptionDescription,
                    singleEvent.EventDateTime.Subtract(T.Self.UtcNow()),
                    context.OnCallCompleted);
                
                // Bounded to one minute, so a slow answer raises TimeoutException instead of
                // blocking the reporter. The status is only checked after an answer has arrived.
                if (!context.WaitForCompletion(60 * 1000 /* 1 minute */))
                {
                    throw new TimeoutException();
                }

                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
            }
        }

        /// <summary>
        /// Starts a LayerUpdate operation on the agent and throws GoferException if the status is
        /// not a success. A success returns nothing.
        /// </summary>
        public void VerifyImageOperationApproval()
        {
            using (AsyncCallContext<object> context = new AsyncCallContext<object>())
            {
                Agent().BeginOperation(OperationType.LayerUpdate, context.OnCallCompleted);

                context.WaitForCompletion(-1);

                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }
            }
        }

        public WindowsPrefetchStats GetWindowsPrefetchStats()
        {
            return GetCvdObject<WindowsPrefetchStats>("windowsPrefetchStats.xml");
        }

        /// <summary>
        /// Bridges the agent's callbacks to a blocking wait: the callback stores the status and
        /// object and then pulses, and the caller waits unless the completed flag is already set.
        /// Each instance serves a single call and is disposed by its using block after the result
        /// has been read.
        /// </summary>
        private class AsyncCallContext<TServerObjectType> : IDisposable
        {
            private static readonly ILogger logger = LogFactory.GetLogger(typeof(AsyncCallContext<TServerObjectType>));

            private readonly object syncObject;

            /// <summary>
            /// Used by WaitForCompletion and set to null on Dispose.
            /// </summary>
            private ISynchronizer sync;

            /// <summary>
            /// "callback called" flag allows secure waiting on operation even if the operation completes
            /// before invoking WaitForCompletion().
            /// It won't ever reset.
            /// </summary>
            private volatile bool callCompleted;

            public TServerObjectType ServerObject { get; private set; }

            public ServerError ServerStatus { get; private set; }

            public AsyncCallContext()
            {
                this.syncObject = new object();
                this.sync = T.Self.CreateSynchronizer(syncObject);
                this.callCompleted = false;
            }

            /// <summary>
            /// Writes the flag, object and status inside a synchronizer created on the same
            /// syncObject that the waiter's sync uses, then pulses. It creates its own synchronizer
            /// rather than using sync, so a callback after Dispose does not touch the disposed one.
            /// </summary>
            private void OnCallCompletedInner(ServerError status, TServerObjectType obj)
            {
                using (ISynchronizer sync = T.Self.CreateSynchronizer(this.syncObject))
                {
                    this.callCompleted = true;
                    this.ServerObject = obj;
                    this.ServerStatus = status;
                    sync.Pulse();
                }
            }

            /// <summary>
            /// Overload for calls that bring back an object.
            /// </summary>
            public void OnCallCompleted(ServerError status, TServerObjectType obj)
            {
                logger.InfoFormat("Object {0} arrived with status {1}", typeof(TServerObjectType), status);
                this.OnCallCompletedInner(status, obj);
            }

            /// <summary>
            /// Overload for status-only replies. ServerObject becomes default(TServerObjectType),
            /// which is null for reference types.
            /// </summary>
            public void OnCallCompleted(ServerError status)
            {
                logger.InfoFormat("Call completed with status {0}", status);
                this.OnCallCompletedInner(status, default(TServerObjectType));
            }

            /// <summary>
            /// Checks the flag first, so a call that completed before the wait returns true at
            /// once. Otherwise the result is whatever sync.Wait returns for the timeout, and
            /// Authenticate and ReportEvent treat false as a timeout.
            /// </summary>
            public bool WaitForCompletion(int timeout = -1)
            {
                return this.callCompleted || this.sync.Wait(timeout);
            }

            /// <summary>
            /// Once sync is null, the context must not be waited on again unless the call had
            /// already completed.
            /// </summary>
            public void Dispose()
            {
                this.sync.Dispose();
                this.sync = null;
            }
        }

        /// <summary>
        /// Fetched anew on every call instead of being kept in a field.
        /// </summary>
        private IAgent Agent()
        {
            return T.Self.GetAgent();
        }

        /// <summary>
        /// Returns the signature the agent reports for that machine image version, throwing
        /// GoferException on a failed status.
        /// </summary>
        public Signature GetMachineManifestUid(ImageVersion imageVer)
        {
            using (AsyncCallContext<Signature> context = new AsyncCallContext<Signature>())
            {
                Agent().GetMachineManifestUid(imageVer, context.OnCallCompleted);

                context.WaitForCompletion(-1);
                if (!context.ServerStatus.IsSuccess)
                {
                    throw new GoferException(context.ServerStatus);
                }

                return context.ServerObject;
            }
        }
    }
}
