namespace Ralsalia.Server.Common.Volumes
{
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// There are two Serialize forms. One writes a volume's id into the temporary BitLocker file
    /// through a mounter. The other writes an id and SIS config through a file creator, and rejects
    /// null arguments or an out-of-range id. Deserialize only reads the id back, and the caller
    /// owns the temporary file.
    /// </summary>
    public interface IVolumeIdSerializer
    {
        /// <summary>
        /// Serializes the volumeId into the temporary BitLocker file.
        /// </summary>
        /// <param name="volumeMounter">The device mounter.</param>
        /// <param name="volume">The volume.</param>
        void Serialize(IVolumeMounter volumeMounter, Volume volume);

        /// <summary>
        /// Serializes the volume id and config.
        /// </summary>
        /// <param name="volumeFileCreator">The volume file creator.</param>
        /// <param name="volumeId">The volume id.</param>
        /// <param name="config">The config.</param>
        /// <exception cref="System.ArgumentNullException">volumeFileCreator</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">volumeId</exception>
        /// <exception cref="System.ArgumentNullException">config</exception>
        void Serialize(IFileCreator volumeFileCreator, int volumeId, SisVolumeConfig config);

        /// <summary>
        /// Deserializes the volumeId from the temporary BitLocker file.
        /// The temporary BitLocker file should be handled by the caller.
        /// </summary>
        /// <param name="fileOpener">Open file for reading.</param>
        /// <returns></returns>
        int Deserialize(IFileOpener fileOpener);
    }
}
