using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Volumes
{
    /// <summary>
    /// The table of the storage's volumes (id, name, path...), kept as XML in each volume's NonSis
    /// folder, so that tools find every volume from any one of them.
    /// </summary>
    public class VolumeTableSerializer : IVolumeTableSerializer
    {
        public const string VolumeTableFileName = "VolumeTable.xml";

        public static void Serialize(IFileSystem nonSisFileSystem, ICollection<Volume> volumes)
        {
            XmlUtils.XmlSerializeObject(volumes.ToList(), nonSisFileSystem, VolumeTableFileName);
        }

        /// <summary>
        /// The volumes of the table; none when the folder has no table.
        /// </summary>
        public static ICollection<Volume> Deserialize(IFileOpener nonSisFileSystem)
        {
            return nonSisFileSystem.XmlDeserializeObject<List<Volume>>(VolumeTableFileName) ?? new List<Volume>();
        }

        /// <summary>
        /// Writes the table of the mounted volumes into each of them.
        /// </summary>
        public void Serialize(IVolumeMounter volumeMounter, IStorage storage, ICommonStorageOperations commonStorageOperations)
        {
            IList<Volume> volumes = storage.RunQuery(session => commonStorageOperations.GetMountedVolumeList(session, true, false));
            foreach (Volume volume in volumes)
            {
                Serialize(volumeMounter.MountNonSisFileSystem(volume), volumes);
            }
        }
    }
}
