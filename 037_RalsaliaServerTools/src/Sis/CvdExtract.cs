/*
 * Copies a file from a CVD to a local path. The constructor mounts the CVD's volume and its layer
 * file systems and builds a flattening machine file system over them. ExtractFromLayerOrCvd from
 * the base class then drives the copy, calling back into Extract with a source number that selects
 * which file system supplies the data. When the main file system is used, the version holding the
 * file is printed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [Sis2AccessRequired(true)]
    [DevTool("SIS", "Extract latest version of the file from the CVD")]
    class CvdExtract: CommonExtract
    {
        public static void Main(string [] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: {0} <any-volume-root> <cvdId> <path> <local target path>", typeof(CvdExtract).Name);
                return;
            }

            try
            {
                var anyVolumeRoot = args[0];
                // A non-numeric id throws FormatException, which the catch below prints like any
                // other non-fatal error instead of rethrowing.
                var cvdId = long.Parse(args[1]);
                var remotePath = args[2];
                var localPath = args[3];

                ExtractFromCvd(anyVolumeRoot, cvdId, remotePath, localPath);
            }
            catch (System.Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                Console.WriteLine(ex);
            }
        }

        public static bool ExtractFromCvd(string anyVolumeRoot, long pvdId, string remotePath, string localPath)
        {
            var extractTool = new CvdExtract(pvdId, anyVolumeRoot);
            return extractTool.ExtractFromLayerOrCvd(remotePath, localPath, extractTool.Extract);
        }

        private CvdExtract(long cvdId, string anyVolumeRoot)
        {
            this.cvdId = new PvdId(cvdId);
            // The environment is initialized before any mounting, and the access requirement is
            // read from the attribute on this class, which is set to true.
            ToolsEntryPoint.EnsureManagementEnvironmentInitialized(ToolsEntryPoint.DoesToolRequiresSis2Access(typeof(CvdExtract)));
            IDedupFileSystem fileSystem = VolumeMountingUtils.MountVolumeOfCvd(anyVolumeRoot, this.cvdId);

            biFileOpeners = VolumeMountingUtils.MountLayerFileSystems(anyVolumeRoot, fileSystem, this.cvdId);
            this.fileSystem = CvdAccessor.CreateMachineFileSystem(
                ToolsEntryPoint.CommonEnvironment, this.cvdId, fileSystem, fileSystem);
            // manifestFileOpener is inherited from the base class and here receives the layered
            // opener of the flattening file system.
            this.manifestFileOpener = this.fileSystem.GetLayeredFileOpener();
        }

        private readonly PvdId cvdId;
        private readonly IFlatteningFileSystem fileSystem;
        private readonly IDictionary<int, IReadOnlyFileSystem> biFileOpeners;

        private bool Extract(
            int source,
            FileProperties properties,
            string localPath)
        {
            // Source 0 means the flattening file system itself. Any other value is a key into the
            // mounted layer file systems, and an unknown key raises InvalidDataException.
            if (source == 0)
            {
                ReportFileLocation(fileSystem, properties);
                return Extract(fileSystem.GetLayeredFileOpener(), fileSystem.GetDedupIndex(), properties, localPath);
            }

            IReadOnlyFileSystem biFileOpener;
            if (!biFileOpeners.TryGetValue(source, out biFileOpener))
            {
                throw new InvalidDataException(string.Format("Tried to extract a bi file with UID {0} which wasn't loaded properly.", source));
            }

            // Layer files are still resolved against the main file system's dedup index, and the
            // cast requires the layer object to also implement IFileOpener.
            return Extract((IFileOpener)biFileOpener, fileSystem.GetDedupIndex(), properties, localPath);
        }

        private static void ReportFileLocation(IFlatteningFileSystem fs, FileProperties properties)
        {
            // The cast requires the concrete FlatteningFileSystem type and throws
            // InvalidCastException for any other implementation.
            var layeredFs = new LayeredFileSystem((FlatteningFileSystem)fs, null);
            var fetcher = new FindFileFetcher();
            layeredFs.TryFetchFile(properties, fetcher);
            // Nothing is printed when the file is not found, and extraction continues regardless.
            if (fetcher.Exists)
            {
                Console.WriteLine("File found in version {0}", fetcher.FoundVersion);
            }
        }

        private class FindFileFetcher : Ralsalia.Server.Common.FileSystem.Flattening.ILayeredFileFetcher
        {
            /// <summary>
            /// Exists reflects the most recent TryFetchFile call, and FoundVersion keeps the
            /// version passed with the last successful one.
            /// </summary>
            public bool Exists { get; private set; }
            public string FoundVersion { get; private set; }

            public bool TryFetchFile(IFileSystemConnector fsConnector, FileProperties fileProperties, string version)
            {
                Exists = fsConnector.SrcFileSystem.Exists(fileProperties);
                if (!Exists)
                {
                    return false;
                }

                FoundVersion = version;
                return true;
            }
        }
    }
}
