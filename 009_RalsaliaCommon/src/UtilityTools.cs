/*
 * Declares service contracts and gives no implementations. They cover a layered local store that
 * is read by path or enumerated, metadata and local-file caches keyed by signature, parsing,
 * email, an environment mirror and a display-enum helper. Server-side progress, queue-stop and
 * OS-flow checks are declared as well. No state is shared here, but IMetaDataCache extends the
 * writer contract with lookup, so a single object can fill both roles.
 */
using System;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common
{
    /// <summary>
    /// A store that represents the entire data of a CVD i.e the applied image 
    /// followed by all the layers above it.
    /// </summary>
    public interface ILocalStore
    {
        IFileStream GetFileStream(string path);
        MetaData GetMetaData(string path);

        /// <summary>
        /// Enumerate all entries in a depth first order.
        /// </summary>
        /// <returns>LocalStoreEntry objects with the file/dir path & signature + a file path to stream/dir relative path in the final unified space.</returns>
        System.Collections.Generic.IEnumerable<LocalStoreEntry> EnumerateEntries();
        FileSystemId Id { get; }
    }

    public interface IInfParser
    {
        Ralsalia.Common.SerializedObjects.InfInfo Parse(string path);
    }

    /// <summary>
    /// containes writing API for an inner cache
    /// </summary>
    public interface IMetaDataCacheWriter
    {
        /// <summary>
        /// Two Add overloads: one pairs the metadata with an explicit signature, the other takes
        /// the metadata alone; both report their outcome as a bool.
        /// </summary>
        bool Add(Signatures.Signature signature, MetaData metaData);
        bool Add(MetaData metaData);
        void Close();
    }

    /// <summary>
    /// Inherits Add and Close from the writer contract and adds lookup by signature.
    /// </summary>
    public interface IMetaDataCache : IMetaDataCacheWriter
    {
        MetaData Get(Signatures.Signature signature);
    }

    public interface ILocalFilesCacheIndexer
    {
        /// <summary>
        /// Takes the whole ILocalStore as the source, so indexing can draw on its entry
        /// enumeration.
        /// </summary>
        bool InitiateIndexOnCache(ILocalStore newCacheSource);
    }

    public interface ILocalFilesCache
    {
        bool IsInCache(Signatures.Signature signature);
        /// <summary>
        /// Readiness of the whole cache is exposed apart from IsInCache, which tests only one
        /// signature.
        /// </summary>
        bool CacheReady { get; }

        IFileStream OpenFileRead(Signatures.Signature signature);
        void RemoveFileFromCache(Signatures.Signature signature);
        /// <summary>
        /// The flag chooses a light scan for the rebuild request.
        /// </summary>
        void RequestCacheRebuild(bool requestLightScan);
    }

    public interface IEmailSender
    {
        void Send(
            Ralsalia.Common.SerializedObjects.EmailSettingInfo info,
            System.Net.Mail.MailMessage message);
        /// <summary>
        /// The timeout is a nullable int, so callers may pass no value; this contract does not fix
        /// its unit.
        /// </summary>
        void Send(
            Ralsalia.Common.SerializedObjects.EmailSettingInfo info,
            System.Net.Mail.MailMessage message,
            int? timeout);
    }

    public interface IEnvironment // Mirrors System.Environment
    {
        /// <summary>
        /// Every member is a read-only property, so a caller can be handed fixed values in place of
        /// the live process environment.
        /// </summary>
        string CommandLine { get; }
        string CurrentDirectory { get; }
        int ExitCode { get; }
        bool HasShutdownStarted { get; }
        bool Is64BitOperatingSystem { get; }
        bool Is64BitProcess { get; }
        string MachineName { get; }
        string NewLine { get; }
        OperatingSystem OSVersion { get; }
        int ProcessorCount { get; }
        string StackTrace { get; }
        string SystemDirectory { get; }
        int SystemPageSize { get; }
        int TickCount { get; }
        string UserDomainName { get; }
        bool UserInteractive { get; }
        string UserName { get; }
        Version Version { get; }
        long WorkingSet { get; }
    }

    public interface IDisplayEnum<T>
    {
        System.Collections.Generic.IList<T> Values { get; }
        /// <summary>
        /// CodeValue is the only settable member; FromString, Matches and ToString convert between
        /// T and text, and Matches returns a list because one input may fit several values.
        /// </summary>
        T CodeValue { get; set; }
        string DisplayStringValue { get; }

        T FromString(string input);
        System.Collections.Generic.IList<T> Matches(string input);
        string ToString(T input);
    }

    // The following only apply to the server

    public interface IProgressCounters
    {
        /// <summary>
        /// Takes the byte total done so far, not an increment, together with a time supplied by the
        /// caller.
        /// </summary>
        void UpdateContainerCounter(long totalByteDone, DateTime now);
        void ContainerFinalizeCount();
    }

    public interface IQueueStatus
    {
        bool TasksShouldStop { get; }
        /// <summary>
        /// Polling uses TasksShouldStop, while ThrowIfShouldStop ends a task by exception at the
        /// point of the check.
        /// </summary>
        void ThrowIfShouldStop();
    }

    public interface IOsFlowUtils
    {
        bool IsAllowed(OsFlow flow,
            SerializedObjects.OSVersion deviceOs, SerializedObjects.OSVersion appliedOs);
        /// <summary>
        /// Overload of the check above that takes the device and applied OS versions as ints.
        /// </summary>
        bool IsAllowed(OsFlow flow,
            int deviceOs, int appliedOs);

        /// <summary>
        /// These check one side of a flow alone: the device OS or the applied OS.
        /// </summary>
        bool IsAllowedDeviceOs(OsFlow flow, SerializedObjects.OSVersion deviceOs);
        bool IsAllowedAppliedOs(OsFlow flow, SerializedObjects.OSVersion appliedOs);

        System.Collections.Generic.List<SerializedObjects.OSVersion> GetAllowedAppliedOsForDevice(
            OsFlow flow, SerializedObjects.OSVersion deviceOs);
        /// <summary>
        /// Allowed and disallowed lists come in pairs for each direction: applied OSes for a device
        /// here, and devices for an applied OS below.
        /// </summary>
        System.Collections.Generic.List<SerializedObjects.OSVersion> GetDisallowedAppliedOsForDevice(
            OsFlow flow, SerializedObjects.OSVersion deviceOs);

        System.Collections.Generic.List<SerializedObjects.OSVersion> GetAllowedDevicesForAppliedOs(
            OsFlow flow, SerializedObjects.OSVersion appliedOs);
        System.Collections.Generic.List<SerializedObjects.OSVersion> GetDisallowedDevicesForAppliedOs(
            OsFlow flow, SerializedObjects.OSVersion appliedOs);
    }
}
