using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// Where things live on a volume, and small collection helpers. A CVD's files are under
    /// "CVD\&lt;id&gt;" (its layers under "Machine"), a base image version's under "BI\&lt;id&gt;\&lt;major&gt;.&lt;minor&gt;", and the
    /// objects a CVD carries (inventories, minimal sets) under ".objects" inside a layer, the folder the
    /// flattening file system lists them from.
    /// </summary>
    public static class StaticUtils
    {
        /// <summary>
        /// The common application data folder, where the server and management installations
        /// keep their local files.
        /// </summary>
        public static string GetCommonAppDataFolder()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        }

        public static string ConstructCvdPath(this PvdId cvdId)
        {
            return @"CVD\" + cvdId.Id;
        }

        public static string ConstructMachinePath(PvdId cvdId)
        {
            return ConstructCvdPath(cvdId) + @"\Machine";
        }

        /// <summary>
        /// The folder on a volume where each server keeps its SIS transaction logs, one
        /// sub-folder per server.
        /// </summary>
        public static string ConstructSisTransLogDir(string volumeRoot)
        {
            return StringUtils.ConcatPath(volumeRoot, @"NonSis\SisTransLog");
        }

        /// <summary>
        /// The place a CVD is moved to while a task (known by its work queue entry) handles it.
        /// </summary>
        public static string ConstructCvdTmpPath(long serializedId, PvdId cvdId)
        {
            return @"Temp\" + serializedId + @"\" + cvdId.Id;
        }

        public static string ConstructBiVersionPath(this ImageIdentifier biIdentifier)
        {
            return @"BI\" + biIdentifier.ID + @"\" + biIdentifier.Version;
        }

        /// <summary>
        /// The folder on a device's volume where its transfers keep their temporary files.
        /// </summary>
        public static string ConstructContainerUploadTempPath(ContainerId containerId)
        {
            return @"UploadTemp\" + containerId.Id;
        }

        /// <summary>
        /// Deletes what the device's downloads (or file level restores) left in its temporary
        /// folder on the volume; nothing there is no error.
        /// </summary>
        public static void ClearDownloadTempDataStructures(IFileSystem volumeFileSystem, ContainerId containerId, bool isFileLevelRestore)
        {
            string path = ConstructContainerUploadTempPath(containerId) + (isFileLevelRestore ? @"\FileLevelRestore" : @"\Download");
            if (volumeFileSystem.IsDir(path))
            {
                volumeFileSystem.DeleteDir(FileProperties.DiskOnly(path), true);
            }
        }

        /// <summary>
        /// The folder on the default volume where a work task keeps its temporary files.
        /// </summary>
        public static string ConstructTaskTempStorageLocation(long workTaskId)
        {
            return @"TaskTemp\" + workTaskId;
        }

        /// <summary>
        /// The binary manifest of an imported driver, relative to its folder "ServiceFiles\Drv\&lt;logical id&gt;".
        /// </summary>
        public static string GetDriverManifestPath(string logicalId)
        {
            return logicalId + ".man";
        }

        public static string GetDriverManifestPath(Signature logicalId)
        {
            return GetDriverManifestPath(logicalId.ToNormalizedString());
        }

        public static string ConstructCvdObjectPath(string objectName)
        {
            return @".objects\" + objectName;
        }

        /// <summary>
        /// The restore token a device gets, from the device's token and (when known) the CVD
        /// version it restores: "&lt;token&gt;" or "&lt;token&gt;;&lt;major&gt;.&lt;minor&gt;". A device without a
        /// token gives null.
        /// </summary>
        public static string GetSerializedRestoreToken(this long? token, ImageVersion version = null)
        {
            if (token == null)
            {
                return null;
            }
            return version == null ? token.Value.ToString() : token.Value + ";" + version;
        }

        /// <summary>
        /// The restore token the device's token and the CVD version it restores give.
        /// </summary>
        public static RestoreToken CreateRestoreToken(long? token, ImageVersion version)
        {
            return RestoreToken.FromString(token.GetSerializedRestoreToken(version));
        }

        /// <summary>
        /// Adds the items the collection does not hold yet; true when any was added.
        /// </summary>
        public static bool AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            bool added = false;
            foreach (T item in items)
            {
                if (!collection.Contains(item))
                {
                    collection.Add(item);
                    added = true;
                }
            }
            return added;
        }

        /// <summary>
        /// The items, or none when the sequence is null.
        /// </summary>
        public static IEnumerable<T> Iterate<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Copies a file and gives its manifest entry the size and data signature of what was copied.
        /// </summary>
        public static void CopyFileIntoManifest(IReadOnlyFileSystem source, FileProperties from, IFileSystem target, FileProperties to, Ralsalia.Common.Manifest.FileEntry entry)
        {
            using (IFileStream input = source.OpenFileRead(from))
            using (IFileStream output = target.CreateFile(to))
            using (var signature = new SignatureCalc())
            {
                var buffer = new byte[64 * 1024];
                int read;
                long size = 0;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    signature.ProcessBlock(buffer, 0, read);
                    size += read;
                }
                entry.Size = size;
                entry.DataSignature = signature.FinishCalculation();
            }
        }

        /// <summary>
        /// Copies the CVD objects of an archive of a CVD (null: its current image), and the other
        /// disk-only files named, into the target; a file the archive does not hold is passed over.
        /// </summary>
        public static void CopyCvdObjects(Ralsalia.Server.Common.FileSystem.Flattening.IFlatteningFileSystem cvd, ArchiveInfo archive, IFileSystem target, params string[] files)
        {
            IFileOpener opener = cvd.GetArchiveOpener(archive);
            foreach (string path in cvd.GetCvdObjectListByLayerId(archive).Select(ConstructCvdObjectPath).Concat(files))
            {
                using (IFileStream source = opener.OpenFileRead(FileProperties.DiskOnly(path)))
                {
                    if (source == null)
                    {
                        continue;
                    }
                    using (IFileStream output = target.CreateFile(FileProperties.DiskOnly(path), FileStreamFlags.Overwrite))
                    {
                        DataUtils.CopyContent(source, output);
                    }
                }
            }
        }

        /// <summary>
        /// The given file system with its paths taken under CommonApplicationData\folder: the place
        /// a service keeps what its installation wrote for it.
        /// </summary>
        public static IFileSystem GetCommonAppDataFs(IFileSystem fileSystem, string folder)
        {
            string root = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), folder);
            return new PathConvertingFileSystem(fileSystem, new RootPathConverter(root));
        }

        private sealed class RootPathConverter : IPathConverter
        {
            private readonly string root;

            public RootPathConverter(string root)
            {
                this.root = root;
            }

            public string Encode(string path)
            {
                return System.IO.Path.Combine(root, path);
            }

            public string Decode(string path)
            {
                return path.StartsWith(root) ? path.Substring(root.Length).TrimStart('\\', '/') : path;
            }

            public string Decode(string pathBase, string decodeTarget)
            {
                return Decode(decodeTarget);
            }
        }
    }
}
