/*
 * A repair tool that rewrites a volume's identity files. Main parses the volume path, a numeric
 * volume ID and the storage GUID. RepairMissingStorageFiles mounts the path on the native file
 * system into the static VolumeFs, which WriteGuidsToVolume and GenerateVolumeTable then use. They
 * write the storage GUID to StorageId.dat under NonSis, the volume ID through VolumeIdSerializer,
 * and a one-entry volume table. VolumeFs must be set before the other two methods run.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Server.Tools.ManTools;

namespace Ralsalia.Server.Tools.Debug
{
    [DevTool("Storage", "Re-create VolumeId.dat for EvteTo Mirage volume")]
    class RepairMissingVolumeIdInStorage
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = 1;
        private const int ExitCodeUsage = 2;

        /// <summary>
        /// Static state shared by the repair steps; it is assigned only in
        /// RepairMissingStorageFiles.
        /// </summary>
        private static IFileSystem VolumeFs;

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                PrintUsage();
                return ExitCodeUsage;
            }

            // The trailing question mark is stripped from the path before it is mounted.
            var volumePath = StringUtils.RemoveTrailingQuestionMark(args[0]);
            // int.Parse and the Guid constructor run before the try, so malformed input throws out
            // of Main instead of returning ExitCodeFailure.
            var deviceId = int.Parse(args[1]);
            var pendingFetchId = new Guid(args[2]);

            try
            {
                return RepairMissingStorageFiles(volumePath, deviceId, pendingFetchId);
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"Failed preparing volume. {0}", ex);
                return ExitCodeFailure;
            }
        }
        
        private static void PrintUsage()
        {
            Console.WriteLine(@"Usage: {0} <volume-path> <volume-id> <storage-guid>", typeof(RepairMissingVolumeIdInStorage).Name);
        }

        public static int RepairMissingStorageFiles(string volumePath, int volumeId, Guid storageGuid)
        {
            IFileSystem nasFileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            VolumeFs = new MountedFileSystem(nasFileSystem, volumePath);

            return WriteGuidsToVolume(volumePath, volumeId, storageGuid);
        }

        private static int WriteGuidsToVolume(string volumePath, int volumeGuid, Guid storageGuid)
        {
            IFileSystem nonSisFs = new MountedFileSystem(VolumeFs, "NonSis");

            Console.WriteLine("Serializing EvteTo Mirage cluster storage GUID ({0}) to filesystem.", storageGuid);
            var guidProvider = new GuidProvider(nonSisFs, "StorageId.dat");
            // The storage GUID is persisted by assigning StoredGuid on a provider bound to
            // NonSis/StorageId.dat.
            guidProvider.StoredGuid = storageGuid;

            Console.WriteLine("Serializing volume id ({0}) to filesystem", volumeGuid);
            var fileSystemSerializer = new VolumeIdSerializer();
            // The volume ID is serialized with a null SisVolumeConfig.
            fileSystemSerializer.Serialize(VolumeFs, volumeGuid, (SisVolumeConfig) null);

            return GenerateVolumeTable(volumePath, volumeGuid);
        }

        private static int GenerateVolumeTable(string volumePath, int volumeGuid)
        {
            Console.WriteLine("Serializing initial volume table...");
            // The table holds exactly one entry, this volume with the ID and path given on the
            // command line.
            var volumes = new List<Volume> 
			{ 
				new Volume
				{
					Id = volumeGuid,
					Path = volumePath
				}
			};

            VolumeTableSerializer.Serialize(VolumeFs, volumes);

            // Success is the only return value here; failures surface as exceptions, which Main
            // maps to ExitCodeFailure.
            return ExitCodeSuccess;
        }
    }
}
