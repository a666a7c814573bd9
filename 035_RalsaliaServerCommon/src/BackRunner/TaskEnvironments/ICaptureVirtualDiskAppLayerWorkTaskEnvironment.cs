namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// A task that captures an app layer from a virtual disk: it copies the disk to the volume,
    /// mounts it and captures the layer, then waits for the capture to end.
    /// </summary>
    public interface ICaptureVirtualDiskAppLayerWorkTaskEnvironment : IStepServerCommonEnvironment
    {
        /// <summary>
        /// Copies the virtual disk in parts; true once all of it is copied.
        /// </summary>
        bool CopyVirtualDisk();

        void MountVirtualDiskAndCaptureAppLayer();

        bool IsCaptureCompleted();
    }
}
