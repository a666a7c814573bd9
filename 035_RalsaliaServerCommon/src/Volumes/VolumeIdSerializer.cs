namespace Ralsalia.Server.Common.Volumes
{
    using System;
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Keeps a volume's id (and, from the file-creator form, its SIS config) as small XML files at
    /// the volume's root, and reads the id back.
    /// </summary>
    public class VolumeIdSerializer : IVolumeIdSerializer
    {
        public const string VolumeIdFileName = "VolumeId.xml";
        public const string VolumeConfigFileName = "VolumeConfig.xml";

        public void Serialize(IVolumeMounter volumeMounter, Volume volume)
        {
            XmlUtils.XmlSerializeObject(volume.Id, volumeMounter.MountRawFileSystem(volume), VolumeIdFileName);
        }

        public void Serialize(IFileCreator volumeFileCreator, int volumeId, SisVolumeConfig config)
        {
            if (volumeFileCreator == null)
            {
                throw new ArgumentNullException("volumeFileCreator");
            }
            if (volumeId <= 0)
            {
                throw new ArgumentOutOfRangeException("volumeId");
            }
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            XmlUtils.XmlSerializeObject(volumeId, volumeFileCreator, VolumeIdFileName);
            XmlUtils.XmlSerializeObject(config, volumeFileCreator, VolumeConfigFileName);
        }

        public int Deserialize(IFileOpener fileOpener)
        {
            return fileOpener.XmlDeserializeObject<int>(VolumeIdFileName);
        }
    }
}
