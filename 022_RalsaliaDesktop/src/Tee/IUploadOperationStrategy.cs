/*
 * Upload strategy that computes the manifest, uploads objects, reports snapshot ticks as a long,
 * and names its two DesktopState values.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Tee
{
    public interface IUploadOperationStrategy
    {
        void CalculateUploadManifest();
        void UploadCvdObjects();
        long GetLastUploadSnapshotTicks();
        
        DesktopState UploadState { get; }
        DesktopState InitializingUploadState { get; }        
    }
}
