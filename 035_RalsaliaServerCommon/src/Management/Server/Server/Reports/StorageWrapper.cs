/*
 * Supplies the module list dry run with image records, file systems and the objects stored beside
 * them. Each database read here is one environment storage query. The file system methods return
 * openers that the caller passes back into the version, inventory, manifest and oracle methods, so
 * those methods work on any opener they are given. BiAndLayerFileOpener stacks a layer over a base
 * image for that use. The interfaces above the class declare what the dry run needs from a layered
 * opener, a program oracle and a manifest molder.
 */
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports
{
    /// <summary>
    /// A file opener over more than one image. It can also say whether a file's data comes from the
    /// base image and open a file's data stream the way the combined openers do.
    /// </summary>
    public interface IMultiFileOpener : IFileOpener
    {
        bool IsInBi(FileProperties properties);
        IFileStream OpenDataAccessStream(FileProperties properties);
    }

    /// <summary>
    /// Given a DLL path, reports through out parameters the CVD, base image and layer programs tied
    /// to it.
    /// </summary>
    public interface IProgramOracle
    {
        void Ask(string dllPath, out ICollection<AddRemoveProgram> cvdPrograms, out ICollection<AddRemoveProgram> biPrograms, out ICollection<AddRemoveProgram> layerPrograms);
    }

    /// <summary>
    /// Computes a delta manifest from the CVD manifest and the new and old base image and layer
    /// manifests, each with its own macro expander, under a desktop policy.
    /// </summary>
    public interface ISmallManifestMolder
    {
        IManifest CalculateDeltaManifest(IManifest cvdManifest, IMacroExpander cvdMacros, IManifest newBiManifest, IMacroExpander newBiMacros, IManifest newLayerManifest, IMacroExpander newLayerMacros, IManifest oldBiManifest, IMacroExpander oldBiMacros, IManifest oldLayerManifest, IMacroExpander oldLayerMacros, DesktopPolicy policy);
    }

    public interface IStorageWrapper
    {
        BaseImage GetBaseImage(ImageIdentifier biId);
        Pvd GetCvdsWithContainersAndActualBIsAndVolumeAndObjects(PvdId id);
        ICombinedFileOpener GetBiFileSystem(ImageIdentifier biId);
        ICombinedFileOpener GetCvdFileSystem(PvdId cvdId);
        IMultiFileOpener GetBiAndLayerFileSystem(ImageIdentifier biId, ImageIdentifier layerId);
        ContainerCharacteristics GetContainerCharacteristics(ContainerId id);
        MachineInventory GetBiInventory(ImageIdentifier biId);
        MachineInventory GetCvdInventory(PvdId cvdId);
        MachineInventory ReadInventory(IFileOpener fileSystem);
        DllProductId[] ReadDllProductIds(IFileOpener fileSystem);
        string GetContainerMachineName(ContainerId id);
        FileVersionInfoWrapper ExtractVersionInfo(ICombinedFileOpener combinedFileOpener, FileProperties fileProperties);
        FileVersionInfoWrapper ExtractVersionInfo(IMultiFileOpener multiFileOpener, FileProperties fileProperties);
        IManifest ExtractBiManifest(ImageIdentifier biId, ICombinedFileOpener biFileSystem);
        IManifest ExtractCvdManifest(IFileOpener cvdFileSystem);
        DesktopPolicy GetPolicy(PolicyIdentifier policyId);
        IMacroExpander GetMacroExpander(ImageIdentifier imageId);
        IMacroExpander GetMacroExpander(PvdId cvdId);
        IProgramOracle CreateProgramOracle(IFileOpener cvdFileSystem, IFileOpener biFileSystem, IFileOpener layerFileSystem, IFileOpener oldBiFileSystem, IFileOpener oldLayerManifest);
        ISieve CreateHighestWinsSieve(DesktopPolicy policy, IMacroExpander expander);
    }

    /// <summary>
    /// What the module list dry run reads, from the database and the volumes: images are opened
    /// on the volumes that hold them (a base image or layer at its version folder, a CVD as its
    /// current image), with the objects they keep beside their files (inventory, DLL product ids,
    /// macros). A file's version is read from a copy of its data on this machine.
    /// </summary>
    public class StorageWrapper : IStorageWrapper
    {
        /// <summary>
        /// These are object file names. ReadInventory and ReadDllProductIds turn them into paths
        /// inside a given file system with ConstructCvdObjectPath, while the macro name is handed
        /// as is to the object store.
        /// </summary>
        private const string InventoryObject = "machineInventory.xml";
        private const string DllProductIdsObject = "dllProductIds.xml";
        private const string MacrosObject = "macroDictionary.xml";

        private readonly IServerCommonEnvironment environment;
        /// <summary>
        /// The object store that reads stored inventories and macro lists for base images and CVDs.
        /// It is built once from the same environment as this wrapper.
        /// </summary>
        private readonly FileSystemStorageWrapper objects;

        public StorageWrapper(IServerCommonEnvironment environment)
        {
            this.environment = environment;
            objects = new FileSystemStorageWrapper(environment);
        }

        /// <summary>
        /// A base image with a layer over it (or none): the layer's file where it holds one, else
        /// the base image's.
        /// </summary>
        private class BiAndLayerFileOpener : IMultiFileOpener
        {
            private readonly ICombinedFileOpener bi;
            /// <summary>
            /// Null when no layer was asked for; every member then falls back to bi.
            /// </summary>
            private readonly ICombinedFileOpener layer;

            public BiAndLayerFileOpener(ICombinedFileOpener bi, ICombinedFileOpener layer)
            {
                this.bi = bi;
                this.layer = layer;
            }

            public FileSystemId Id
            {
                // Takes the layer's id when there is a layer, so the stacked view is identified as
                // the layer.
                get { return (layer ?? bi).FileOpener.Id; }
            }

            /// <summary>
            /// Probes the layer by opening the file for read. A non-null stream means the layer
            /// holds the file, so the stream is disposed at once and false is returned. With no
            /// layer, or a null stream, the file counts as the base image's, even if the base image
            /// lacks it too.
            /// </summary>
            public bool IsInBi(FileProperties properties)
            {
                IFileStream stream = layer == null ? null : layer.FileOpener.OpenFileRead(properties);
                if (stream != null)
                {
                    stream.Dispose();
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Each of the three readers below re-probes through IsInBi, so reading a layer file
            /// opens it once to test and once more to read.
            /// </summary>
            private ICombinedFileOpener Holder(FileProperties properties)
            {
                return IsInBi(properties) ? bi : layer;
            }

            public IFileStream OpenFileRead(FileProperties properties)
            {
                return Holder(properties).FileOpener.OpenFileRead(properties);
            }

            public MetaData GetMetadata(FileProperties properties)
            {
                // Metadata comes from the combined opener itself, while OpenFileRead goes through
                // its plain file opener.
                return Holder(properties).GetMetaData(properties);
            }

            public IFileStream OpenDataAccessStream(FileProperties properties)
            {
                return Holder(properties).OpenDataAccessStream(properties);
            }
        }

        public BaseImage GetBaseImage(ImageIdentifier biId)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, biId, true));
        }

        /// <summary>
        /// Loads the CVD with its layers and volume. Inside the query it then forces the container,
        /// actual base image and volume proxies to load, so callers can read them after the query
        /// returns. KeepAlive reads PolicyIdentifier inside the query too. If the lookup gives
        /// null, that null is returned unchanged.
        /// </summary>
        public Pvd GetCvdsWithContainersAndActualBIsAndVolumeAndObjects(PvdId id)
        {
            return environment.Storage.RunQuery(s =>
            {
                Pvd cvd = environment.CommonStorageOperations.GetCvdWithLayersAndVolume(s, id);
                if (cvd != null)
                {
                    NHibernate.NHibernateUtil.Initialize(cvd.Container);
                    NHibernate.NHibernateUtil.Initialize(cvd.ActualBaseImage);
                    NHibernate.NHibernateUtil.Initialize(cvd.Volume);
                    System.GC.KeepAlive(cvd.PolicyIdentifier);
                }
                return cvd;
            });
        }

        public ICombinedFileOpener GetBiFileSystem(ImageIdentifier biId)
        {
            // A base image or layer lives on the volume the locator names. No volume means nothing
            // holds the image, and a FileNotFoundException carrying the id is thrown.
            Volume volume = environment.GetBiLocator().GetBiLocation(biId);
            if (volume == null)
            {
                throw new FileNotFoundException(string.Format("No volume holds the image {0}", biId));
            }
            // Both the file system and the dedup index are mounted at the image's version path, so
            // paths inside resolve against that version.
            string path = StaticUtils.ConstructBiVersionPath(biId);
            return new CombinedFileOpener(new MountedFileSystem(environment.VolumeMounter.MountDedupFileSystem(volume), path),
                                          new MountedDedupIndex(environment.VolumeMounter.MountDedupIndex(volume), path));
        }

        public ICombinedFileOpener GetCvdFileSystem(PvdId cvdId)
        {
            // The CVD's volume comes from the database. GetArchiveOpener is passed null, and its
            // opener is paired with the whole volume's dedup index, not one scoped to a path as
            // for base images.
            Volume volume = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetVolume(s, cvdId));
            IFileSystem fileSystem = environment.VolumeMounter.MountDedupFileSystem(volume);
            IDedupIndex dedupIndex = environment.VolumeMounter.MountDedupIndex(volume);
            IFileOpener image = CvdAccessor.CreateMachineFileSystem(environment, cvdId, volume, fileSystem, dedupIndex).GetArchiveOpener(null);
            return new CombinedFileOpener(image, dedupIndex);
        }

        public IMultiFileOpener GetBiAndLayerFileSystem(ImageIdentifier biId, ImageIdentifier layerId)
        {
            // Always opens the base image, and opens the layer only when layerId is given; either
            // open can throw FileNotFoundException. A null layerId gives an opener that reads from
            // the base image alone.
            return new BiAndLayerFileOpener(GetBiFileSystem(biId), layerId == null ? null : GetBiFileSystem(layerId));
        }

        public ContainerCharacteristics GetContainerCharacteristics(ContainerId id)
        {
            return environment.Storage.RunQuery(s => environment.ManagementStorageOperations.GetContainerCharacteristics(s, id));
        }

        public MachineInventory GetBiInventory(ImageIdentifier biId)
        {
            return objects.GetBiInventory(biId);
        }

        /// <summary>
        /// A base image inventory is fetched by id alone, while a CVD inventory also needs the
        /// CVD's volume, which is looked up first.
        /// </summary>
        public MachineInventory GetCvdInventory(PvdId cvdId)
        {
            Volume volume = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetVolume(s, cvdId));
            return objects.GetCvdInventory(cvdId, volume);
        }

        public MachineInventory ReadInventory(IFileOpener fileSystem)
        {
            // Reads the inventory from inside the given file system at its object path, not
            // through the object store as the two methods above do.
            return fileSystem.XmlDeserializeObject<MachineInventory>(StaticUtils.ConstructCvdObjectPath(InventoryObject));
        }

        public DllProductId[] ReadDllProductIds(IFileOpener fileSystem)
        {
            return fileSystem.XmlDeserializeObject<DllProductId[]>(StaticUtils.ConstructCvdObjectPath(DllProductIdsObject));
        }

        public string GetContainerMachineName(ContainerId id)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetContainer(s, id).MachineName);
        }

        public FileVersionInfoWrapper ExtractVersionInfo(ICombinedFileOpener combinedFileOpener, FileProperties fileProperties)
        {
            // Both overloads open the file's data stream through the given opener and hand it to
            // the private helper below.
            return ExtractVersionInfo(combinedFileOpener.OpenDataAccessStream(fileProperties));
        }

        public FileVersionInfoWrapper ExtractVersionInfo(IMultiFileOpener multiFileOpener, FileProperties fileProperties)
        {
            return ExtractVersionInfo(multiFileOpener.OpenDataAccessStream(fileProperties));
        }

        /// <summary>
        /// Null for a file whose data is not there.
        /// </summary>
        private static FileVersionInfoWrapper ExtractVersionInfo(IFileStream data)
        {
            // A null stream means the file's data is absent, so no temporary file is made and null
            // is returned.
            if (data == null)
            {
                return null;
            }
            // GetTempFileName creates an empty file with a unique name; File.Create below
            // truncates and reuses it.
            string local = Path.GetTempFileName();
            try
            {
                // Both streams close at the end of this block, before the version is read, so the
                // copy is complete and no handle stays open on it.
                using (data)
                using (FileStream copy = File.Create(local))
                {
                    // Copies in 65,536-byte blocks until Read returns 0, writing only the count
                    // read. A 150,000-byte file takes reads of 65,536, 65,536 and 18,928 bytes.
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        copy.Write(buffer, 0, read);
                    }
                }
                return FileVersionInfoWrapper.GetVersionInfo(local);
            }
            finally
            {
                // The temporary file is deleted whether the version read returns or throws.
                File.Delete(local);
            }
        }

        public IManifest ExtractBiManifest(ImageIdentifier biId, ICombinedFileOpener biFileSystem)
        {
            // A new ManifestCachingUtils is built for each read, here over the combined opener's
            // plain file opener.
            return new ManifestCachingUtils().ReadManifest(biFileSystem.FileOpener);
        }

        public IManifest ExtractCvdManifest(IFileOpener cvdFileSystem)
        {
            return new ManifestCachingUtils().ReadManifest(cvdFileSystem);
        }

        public DesktopPolicy GetPolicy(PolicyIdentifier policyId)
        {
            // The policy record is loaded in the query, then parsed into a DesktopPolicy after the
            // query has returned.
            Policy policy = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetPolicyByIdentifier(s, policyId, true));
            return environment.ServerCvdUtils.ParseDesktopPolicy(policy);
        }

        public IMacroExpander GetMacroExpander(ImageIdentifier imageId)
        {
            // A missing macro object becomes an empty list, so an expander is still returned, one
            // with no expansions.
            return new MacroExpanderLogic(objects.GetBiCvdObject<List<MacroExpansion>>(MacrosObject, imageId) ?? new List<MacroExpansion>());
        }

        public IMacroExpander GetMacroExpander(PvdId cvdId)
        {
            Volume volume = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetVolume(s, cvdId));
            // Same as above for a CVD, after looking up its volume for the object store.
            return new MacroExpanderLogic(objects.GetCvdObject<List<MacroExpansion>>(MacrosObject, cvdId, volume) ?? new List<MacroExpansion>());
        }

        public IProgramOracle CreateProgramOracle(IFileOpener cvdFileSystem, IFileOpener biFileSystem, IFileOpener layerFileSystem, IFileOpener oldBiFileSystem, IFileOpener oldLayerManifest)
        {
            // Builds an oracle over this wrapper and the five given file systems, passed on in
            // parameter order.
            return new ProgramOracle(this, cvdFileSystem, biFileSystem, layerFileSystem, oldBiFileSystem, oldLayerManifest);
        }

        /// <summary>
        /// The sieve builds its parts in the desktop utilities' world, which the server installs
        /// where it needs it, as the manifest molder does.
        /// </summary>
        public ISieve CreateHighestWinsSieve(DesktopPolicy policy, IMacroExpander expander)
        {
            // The world is set on every call, before the constructor, because the sieve's
            // construction runs in it.
            Ralsalia.Desktop.T.SetWorld(new Real());
            return new MachineAreaSieve(policy, expander, MachineSieveType.HighestWins);
        }
    }
}
