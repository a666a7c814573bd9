/*
 * Declares the contracts of a client agent that talks to a server. IAgent is the public face, and
 * most of its calls report their outcome through an Action callback whose first argument is a
 * ServerError, followed by a result where there is one. IAgentEnvironment supplies the file
 * system, network, throttling, threading, peer cache and event services an agent is built on, and
 * IAgentCreator builds IAgent instances from a work directory and stream sources.
 * IAgentStateTarget repeats most IAgent operations under a State prefix, beside ChangeState and
 * GetAgentState. Long transfers return an IProgressToken whose counters can be read and whose
 * CancelTransfer stops the transfer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Throttling;
using Ralsalia.Common.Events;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Status of a download/upload process.
    /// note: upon success, the <code>path</code> field set to the
    /// path of the file where the data was stored (if applicable).
    /// </summary>
    public delegate void DownloadFileCompletion(ServerError status, string path);

    /// <summary>
    /// The three properties expose getters only, so this interface gives callers no way to set
    /// connection or branch reflector state directly.
    /// </summary>
    public interface IAgent
    {
        #region events

        event EventHandler<WakeupArgs> WakeupCall;

        event EventHandler<CollectSysreportArgs> CollectSysreportCall;

        /// <summary>
        /// Raised when disconnect is called.
        /// This might be called more then once, and should be ignored by
        /// the client while not in connected state.
        /// </summary>
        event EventHandler NetworkDisconnect;

        /// <summary>
        /// Raised when service restart is needed.
        /// </summary>
        event EventHandler RestartCall;

        #endregion events

        #region members

        bool Connected
        {
            get;
        }

        bool External
        {
            get;
        }

        bool ShouldBranchReflectorFeedOnLocalFiles
        {
            get;
        }

        #endregion members

        #region public functions

        /// <summary>
        /// Overload without credentials. Both overloads report an AuthenticationInfo with the
        /// ServerError, and only this form has a StateAuthenticate counterpart in
        /// IAgentStateTarget.
        /// </summary>
        void Authenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost);

        void Authenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost, string username, string password);

        /// <summary>
        /// The callback carries only a ServerError, so success or failure is all the caller learns.
        /// The activation account goes in as plain strings with the autoCreate flag.
        /// </summary>
        void Activate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, Action<ServerError> callback);

        void NeedsWebAccessActivation(string sid, Action<ServerError, WebAccessActivationInfo> callback);

        /// <summary>
        /// Writes into the caller's stream rather than returning data.
        /// UpgradeAgent.DownloadInstaller has the same signature and refuses a second call while a
        /// download is still open.
        /// </summary>
        void DownloadInstaller(IFileStream outStream, Action<ServerError> completionCallback);

        void UpdateContainerCharacteristics(ContainerCharacteristics characteristics);

        void Disconnect();

        /// <summary>
        /// Takes an array of identifiers and answers with a BiInfo array through one callback, so
        /// one request covers several images.
        /// </summary>
        void GetBiInfo(ImageIdentifier[] identifiers, Action<ServerError, BiInfo[]> callback);

        /// <summary>
        /// The manifest goes into the supplied stream, so the callback carries only the
        /// ServerError; GetMachineManifest and GetProfileManifest follow the same pattern.
        /// </summary>
        void GetBiManifest(ImageIdentifier biIdentifier, IFileStream fileStream, Action<ServerError> callback);

        void GetMachineManifest(ImageVersion imageVer, IFileStream fileStream, Action<ServerError> callback);

        /// <summary>
        /// Unlike GetMachineManifest, no stream is filled: the callback receives a Signature for
        /// the given image version.
        /// </summary>
        void GetMachineManifestUid(ImageVersion imageVer, Action<ServerError, Signature> callback);

        void GetProfileManifest(string mountPoint, IFileStream fileStream, Action<ServerError> callback);

        #region BranchCasting related functions

        /// <summary>
        /// This member and GetCurrentBranchReflector return their result directly, with no callback
        /// and no ServerError to check.
        /// </summary>
        List<ReflectorInfo> GetPotentialBranchReflectorList();

        ReflectorInfo GetCurrentBranchReflector();

        #endregion BranchCasting related functions

        /// <summary>
        /// Same stream-filling pattern as GetProfileManifest, with a deviceId added to the mount
        /// point.
        /// </summary>
        void CacheProfileManifest(long deviceId,
                                  string mountPoint,
                                  IFileStream fileStream,
                                  Action<ServerError> callback);

        void GetPolicy(PolicyIdentifier policyIdentifier,
                       Action<ServerError, DesktopPolicy> callback);

        void BeginOperation(OperationType type, Action<ServerError> callback);

        void GetMinimalSet(Action<ServerError, ImageArea> callback);

        /// <summary>
        /// The callback hands back a plain object, which callers cast to the Type they passed in
        /// objectType. GetCvdObject works the same way without an image identifier.
        /// </summary>
        void GetBiObject(string objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, object> callback);

        void GetCvdObject(string objectName, Type objectType, Action<ServerError, object> callback);

        /// <summary>
        /// Returns an IProgressToken as well as taking a callback, so a long store can be followed
        /// and cancelled.
        /// </summary>
        IProgressToken SetCvdObject(string objectName, object cvdObject, Action<ServerError> callback);

        void UpdateConnectedClients(long[] connectedClients);

        /// <summary>
        /// Sends a message to the server on the completion of download, if we successfully did so.
        /// The function is not idempotent, if performed several times only one message will be sent.
        /// </summary>
        /// <param name="abortDownloadType">enum determining the reason for the abort </param>
        /// <param name="imageInfo"> the image version the abort event was associated with </param>
        /// <param name="callback">the callback to be performed upon success of fail to report </param>
        void AbortDownload(AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr, Action<ServerError> callback);

        /// <summary>
        /// Takes an ImageVersion, whereas StateFileLevelRestore takes an ImageInfo. itemCallback
        /// receives strings apart from completionCallback, which gets the ServerError.
        /// </summary>
        IProgressToken FileLevelRestore(IStreamingManifest manifest,
                                        IFileCreator fileCreator, IStagingArea stagingArea,
                                      ImageVersion version,
                                      Action<ServerError> completionCallback,
                                      Action<string> itemCallback);

        /// <summary>
        /// Downloads a single manifest node.
        /// This method can only be called immediately after getting a manifest.
        /// </summary>
        /// <param name="node">The manifest node to download.
        /// Nodes can be found in the manifest.</param>
        /// <returns>A download token for canceling.</returns>
        IProgressToken DownloadFile(ManifestNode node, DownloadFileCompletion callback);

        /// <summary>
        /// Estimates the download time on the server side
        /// </summary>
        /// <param name="fileSizeInBytes"> to download </param>
        /// <returns>Estimated time it would take to download of the file of 
        /// the given size</returns>
        TimeSpan EstimateDownloadTime(long fileSizeInBytes);

        /// <summary>
        /// The urgent flag and the ILocalStore come in addition to FileLevelRestore's inputs, and
        /// the returned token cancels through CancelTransfer.
        /// </summary>
        IProgressToken Download(IStreamingManifest manifest,
                                IFileCreator fileCreator, IStagingArea stagingArea,
                                ILocalStore localStore, ImageInfo imageInfo,
                                bool urgent,
                                Action<ServerError> completionCallback,
                                Action<string> itemCallback);

        /// <summary>
        /// One completion callback covers the whole list of packages. StateDownload in
        /// IAgentStateTarget takes this same parameter list rather than Download's.
        /// </summary>
        IProgressToken BatchDownload(IList<DownloadParametersPackage> listDownloads,
                               ILocalStore localStore,
                               Action<ServerError> completionCallback);

        /// <summary>
        /// isCommittingUpload comes last here but before the callback in StateUpload, so code
        /// forwarding between the two must reorder it. The callback gets an ImageVersion along with
        /// the status.
        /// </summary>
        IProgressToken Upload(
            IStreamingManifest manifest, 
            IFileOpener fileOpener, 
            EndPointImageInfo endPointImgInfo,
            Action<ServerError, ImageVersion> callback, 
            bool isCommittingUpload);

        /// <summary>
        /// Same parameters as StateSimpleUpload: a long token and a filename travel with the file
        /// opener.
        /// </summary>
        IProgressToken UploadSysreport(long token,
                                       IFileOpener fileOpener,
                                       string filename,
                                       Action<ServerError> callback);

        /// <summary>
        /// The callback comes first and localState last, the reverse of the order the other methods
        /// of this interface use.
        /// </summary>
        void GetCvd(Action<ServerError, PvdInfo> callback, LocalState localState);

        void UpdateStatus(DesktopServiceStatus newStatus);

        /// <summary>
        /// timeOffset shifts the event's time. UpgradeAgent.ReportEvent adds it to DateTime.UtcNow,
        /// though there it is the third parameter.
        /// </summary>
        void ReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback);

        void ReportSnooze(string initiatingUser, long snoozeTime);

        void Shutdown();

        void QuickShutdown();

        /// <summary>
        /// Takes no callback, so no result is reported through this call.
        /// </summary>
        void BuildOfflineCache(IStreamingManifest manifest, IFileOpener fileSystem);

        IFileInfoCache GetSignatureCache();

        void GetDomainJoinBlob(Action<ServerError, string> callback);

        #endregion public functions
    }

    /// <summary>
    /// Bundles the services an agent is built on. The properties return shared objects, and the
    /// Create methods take the host, folder or address that each new connector, chunk store cache
    /// or peer cache agent is made for.
    /// </summary>
    public interface IAgentEnvironment
    {
        #region public members

        IFileSystem AgentFileSystem
        {
            get;
        }

        IAgentCreator AgentCreator
        {
            get;
        }

        INetEnvironment NetEnvironment
        {
            get;
        }

        INetShaper NetShaper
        {
            get;
        }

        IThreadSevices ThreadServices
        {
            get;
        }

        IBranchReflector BranchReflector
        {
            get;
        }

        IPeerCacheAgentManager PeerCacheAgentManager
        {
            get;
        }

        IPeerCacheUtils PeerCacheUtils
        {
            get;
        }

        IEventReporter EventReporter
        {
            get;
        }
        #endregion public members

        #region public functions

        IConnector CreateNetworkConnector(string host);

        IExecutionController CreateExecutionController();

        IBranchReflectorSubtransactionKeeper CreateBranchReflectorSubtransactionKeeper();

        IChunkStoreCache CreateChunkStoreCache(string cacheFolder);

        IPeerCacheAgent CreatePeerCacheAgent(string address);

        /// <summary>
        /// Receives the previous ServerConfiguration.
        /// IBranchReflectorConfigurator.ShouldChangeCacheDrive takes the same kind of old
        /// configuration.
        /// </summary>
        void ReloadConfig(ServerConfiguration oldConfig);

        string GetLocalAdSite();

        AddressItem[] GetLocalAddresses();

        /// <summary>
        /// Answers for one EndPoint with a single AddressItem, while GetLocalAddresses returns all
        /// of them as an array.
        /// </summary>
        AddressItem GetCurrentAddress(System.Net.EndPoint socket);

        void ReinitNetShaper();

        #endregion public functions
    }

    /// <summary>
    /// ChangeState hands back an AgentState and GetAgentState looks one up by StateType. The
    /// remaining members mirror IAgent calls, with the differences noted on them.
    /// </summary>
    public interface IAgentStateTarget
    {
        #region public members

        AgentState ChangeState(AgentState newState);

        bool Connected
        {
            get;
        }
        #endregion public members

        #region public functions

        void StateAuthenticate(ContainerCharacteristics characteristics, Action<ServerError, AuthenticationInfo> callback, string serverHost);

        void StateUpdateContainerCharacteristics(ContainerCharacteristics characteristics);

        /// <summary>
        /// Has no counterpart in IAgent; the invitation arrives as raw bytes.
        /// </summary>
        void StateInviteRemoteAssistance(byte[] invitation);

        void StateDisconnect();

        void StateGetBiManifest(ImageIdentifier biIdentifier, IFileStream fileStream, Action<ServerError> callback);

        void StateGetBiInfo(ImageIdentifier[] identifiers, Action<ServerError, BiInfo[]> callback);

        void StateGetMachineManifest(ImageVersion imageVer, IFileStream fileStream, Action<ServerError> callback);

        void StateGetMachineManifestUid(ImageVersion imageVer, Action<ServerError, Signature> callback);

        void StateGetProfileManifest(string mountPoint, IFileStream fileStream, Action<ServerError> callback);

        void StateCacheProfileManifest(long deviceId, string mountPoint, IFileStream fileStream, Action<ServerError> callback);

        void StateGetPolicy(PolicyIdentifier policyIdentifier, Action<ServerError, DesktopPolicy> callback);

        void StateGetMinimalSet(Action<ServerError, ImageArea> callback);

        void StateGetDomainJoinBlob(Action<ServerError, string> callback);

        void StateGetBiObject(string objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, object> callback);

        void StateGetCvdObject(string objectName, Type objectType, Action<ServerError, object> callback);

        IProgressToken StateSetCvdObject(string objectName, object cvdObject, Action<ServerError> callback);

        void StateUpdateConnectedClients(long[] connectedClients);

        IProgressToken StateDownloadFile(ManifestNode node, DownloadFileCompletion callback);

        IProgressToken StateDownload(IList<DownloadParametersPackage> listDownloads,
                                     ILocalStore localStore,
                                     Action<ServerError> completionCallback);

        IProgressToken StateFileLevelRestore(IStreamingManifest manifest,
                                IFileCreator fileCreator, IStagingArea stagingArea,
                                ImageInfo imageInfo,
                                Action<ServerError> completionCallback,
                                Action<string> itemCallback);

        IProgressToken StateUpload(
            IStreamingManifest manifest, 
            IFileOpener fileOpener, 
            EndPointImageInfo endPointImgInfo, 
            bool isCommittingUpload,
            Action<ServerError, ImageVersion> callback);

        IProgressToken StateSimpleUpload(long token, IFileOpener fileOpener, string filename, Action<ServerError> callback);

        void StateGetCvd(Action<ServerError, PvdInfo> callback, LocalState localState);

        void StateUpdateStatus(DesktopServiceStatus newStatus);

        void StateReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback);

        void StateAbortDownload(AbortDownloadType abortDownloadType, EndPointImageInfo imageInfo, string messageStr, Action<ServerError> callback);

        /// <summary>
        /// One method with a full flag stands in for both Shutdown and QuickShutdown of IAgent.
        /// </summary>
        void StateShutdown(bool full);

        void StateBuildOfflineCache(IStreamingManifest manifest, IFileOpener fileSystem);

        void StateDownloadInstaller(IFileStream outStream, Action<ServerError> completionCallback);

        // Authentication

        void StateActivate(string localUserSid, string activationUser, string activationPassword, bool autoCreate, Action<ServerError> callback);

        void StateNeedsWebAccessActivation(string sid, Action<ServerError, WebAccessActivationInfo> callback);

        void StateBeginOperation(OperationType type, Action<ServerError> callback);

        AgentState GetAgentState(StateType type);

        #endregion public functions
    }

    /// <summary>
    /// CreateAgent receives the work directory, the throttled stream creator and the
    /// vssBasedCacheSource cache from the caller. OnAgentShutdown takes no arguments.
    /// </summary>
    public interface IAgentCreator
    {
        #region public functions

        IAgent CreateAgent(string workDirPath, IThrottledStreamCreator throttledStreamCreator, ILocalFilesCache vssBasedCacheSource);

        void OnAgentShutdown();

        #endregion public functions
    }

    /// <summary>
    /// BranchReflectorEnabled and BranchReflectorPaused are separate read-write flags, so a
    /// reflector can be enabled yet paused. ShouldChangeCacheDrive takes the previous
    /// ServerConfiguration, CreateNewCacheLocation takes a drive, and MoveToNewCacheLocation takes
    /// no argument at all.
    /// </summary>
    public interface IBranchReflectorConfigurator
    {
        bool BranchReflectorEnabled
        {
            get;
            set;
        }

        bool BranchReflectorPaused
        {
            get;
            set;
        }

        bool ShouldChangeCacheDrive(ServerConfiguration oldConfiguration);

        void CreateNewCacheLocation(string newCacheDrive);

        void MoveToNewCacheLocation();

        void RemoveBranchReflectorDir(string cacheDrive, bool thoroughCleanup);
    }

    /// <summary>
    /// Turns AgentInformation entries into the ReflectorInfo type that
    /// IAgent.GetPotentialBranchReflectorList also returns.
    /// </summary>
    public interface IPeerCacheUtils
    {
        IList<ReflectorInfo> BuildReflectorsList(ICollection<AgentInformation> availableReflectors);
    }

    /// <summary>
    /// ReportEvent here has the same signature as IAgent.ReportEvent. ReportStoredEvents takes no
    /// arguments and gives no callback.
    /// </summary>
    public interface IEventReporter
    {
        #region public functions

        void ReportStoredEvents();
        void ReportEvent(EventType eventType, EventSeverity eventSeverity, long shortDescription, long longDescription, string exceptionDescription, TimeSpan timeOffset, Action<ServerError> callback);

        #endregion public functions
    }

    /// <summary>
    /// All four counters have setters here, while IPrivateProgressToken exposes the totals
    /// read-only.
    /// </summary>
    public interface IProgressToken
    {
        #region public members

        ulong ByteCount
        {
            get;

            set;
        }

        ulong FileCount
        {
            get;

            set;
        }

        ulong TotalBytes
        {
            get;

            set;
        }

        ulong TotalFiles
        {
            get;

            set;
        }

        #endregion public members

        #region public functions

        /// <summary>
        /// The cancel source records who asked for the cancel and defaults to Undefined.
        /// </summary>
        void CancelTransfer(CancelSource cancelSource = CancelSource.Undefined);

        #endregion public functions
    }

    /// <summary>
    /// Shares the byte and file counters with IProgressToken but keeps TotalBytes and TotalFiles
    /// read-only and adds the ActiveHandler slot.
    /// </summary>
    public interface IPrivateProgressToken
    {
        #region public members

        ulong ByteCount
        {
            get;

            set;
        }

        ulong FileCount
        {
            get;

            set;
        }

        ulong TotalBytes
        {
            get;
        }

        ulong TotalFiles
        {
            get;
        }
        #endregion public members

        #region public functions
        /// <summary>
        /// Readable and writable, so the IResponseHandler bound to a transfer can be swapped.
        /// </summary>
        IResponseHandler ActiveHandler
        {
            get;

            set;
        }
        #endregion public functions
    }

    /// <summary>
    /// The response carries a status and, separately, whether a manifest exists.
    /// </summary>
    public interface IPrepareHandler
    {
        #region public methods

        void OnPrepareResponse(ServerError status, bool manifestExists);

        #endregion public methods
    }

    /// <summary>
    /// Its fields match the parameters of ReportEvent one for one, so one value can hold a whole
    /// ReportEvent call, callback included.
    /// </summary>
    internal struct EventMemo
    {
        public EventType EventType;
        public EventSeverity EventSeverity;
        public long ShortDescription;
        public long LongDescription;
        public string ExceptionDescription;
        public TimeSpan Offset;
        public Action<ServerError> Callback;
    }
}
