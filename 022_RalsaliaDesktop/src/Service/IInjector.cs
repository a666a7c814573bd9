/*
 * Aggregates sixteen hook interfaces for registry merges, layer hive preparation, upload, startup,
 * commit, snapshots, user data restore and layer recording. It adds Inject, which takes a method
 * name and an object array, and a StartupShimCount.
 */
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public interface IInjector :
        IOnBiRegistryMerge,
        IPrepareAppLayerHive,
        IPrepareBaseLayerHive,
        IOnPreBiRegistryMerge,
        IPrepareLiveAppLayerHive,
        IOnSuperimposeRegistryMerge,
        IOnPrepareUpload,
        IOnStartup,
        IOnPreCommit,
        IOnCancelCommit,
        IOnSnapshotTaken,
        IOnStartUpload,
        IOnRestoreUserData,
        IOnPreLayerRecording,
        IOnPostLayerRecording,
        IOnLayerRegistryDelta
    {
        void Inject(string methodName, object[] parameters);
        int StartupShimCount { get; }
    }
}
