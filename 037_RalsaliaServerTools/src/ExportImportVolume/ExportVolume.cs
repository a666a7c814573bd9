/*
 * A command-line tool that either asks the management server to export a volume or, with -cleanup,
 * undoes the exported folder layout on a volume that is already unmounted. Main resolves the
 * volume name to an ID through the admin API and then runs Go or Cleanup. Cleanup first checks
 * that exactly one unmounted volume matches. It then mounts that volume's path directly, moves
 * ExportedCvd and Exported_BI back to CVD and BI, and deletes the ExportedCvds and ExportedLayers
 * folders under NonSis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ExportImportVolume
{
    [DevTool("Storage","Prepare and package a volume to be shipped to remote cluster. The target volume will be unmounted and can't be used any more on the current system !!!")]
    public class ExportVolume
    {
        private readonly IAdminApi adminApi;
        private readonly int volumeId;
        private readonly string volumeName;

        private static void Usage()
        {
            Console.Out.WriteLine(
                "Usage: {0}\n\t[Management Server address]\n\t[volume name]\n\t-cleanup (optional - to clean previously exported volume)",
                typeof (ExportVolume).Name);
        }

        public ExportVolume(IAdminApi adminApi, int volumeId, string volumeName)
        {
            this.adminApi = adminApi;
            this.volumeId = volumeId;
            this.volumeName = volumeName;
        }

        public static int Main(string[] args)
        {
            bool cleanup = false;
            // Accepts exactly two arguments, or three when the last one is -cleanup in any case.
            // Three arguments ending in anything else fail the length check and print the usage
            // text.
            if (args.Length == 3 && args.Last().Equals("-cleanup", StringComparison.InvariantCultureIgnoreCase))
            {
                cleanup = true;
            }
            else if (args.Length != 2)
            {
                Usage();
                return -1;
            }

            var adminApi = new AdminApiProxy(
                NetUtils.ConstructMgmtAddress(args[0]));

            int volumeId;
            try
            {
                // Only a failure to resolve the name is reported with the usage text here;
                // exceptions thrown later in Cleanup are not caught by Main.
                volumeId = ToolsCommonUtils.GetVolumeId(adminApi, args[1]);
            }
            catch (SyntaxException e)
            {
                Console.Out.WriteLine(e);

                Usage();
                return -1;
            }

            var tool = new ExportVolume(adminApi, volumeId, args[1]);
            if (cleanup)
            {
                tool.Cleanup();
            }
            else
            {
                tool.Go();
            }

            return 0;
        }

        private void Go()
        {
            try
            {
                this.adminApi.ExportVolume(volumeId);
				Console.Out.WriteLine("Exported volume: '{0}'", volumeName);
            }
            catch (System.ServiceModel.FaultException<ManagementServerFaultCode> fe)
            {
                // Server faults are printed as a description rather than rethrown, so Main still
                // returns 0.
                Console.WriteLine(ManagementServerFaultCode.GetExceptionDescription(fe));
            }
        }

        private void Cleanup()
        {
            var idList = new List<int> { volumeId };
            var volumes = adminApi.GetVolumes(idList);
            ValidateCleanup(volumes);

            // ValidateCleanup has already required exactly one volume, so Single returns it
            // without throwing.
            PrintResult(DoFoldersCleanup(volumes.Single().Path));
        }

        private void PrintResult(bool actionTaken)
        {
            if (!actionTaken)
            {
                Console.WriteLine("Nothing to cleanup.");
            }
            // This line is printed whether or not anything was done.
            Console.WriteLine("Cleaned-up volume: {0}", volumeName);
        }

        private static void ValidateCleanup(IList<VolumeWithCvdCount> volumes)
        {
            if (volumes.Count != 1)
            {
                throw new SyntaxException(string.Format("{0} matching volumes found", volumes.Count));
            }

            if (volumes.Single().State != VolumeState.Unmounted)
            {
                throw new SyntaxException("Volume should be unmounted");
            }
        }

        private static bool DoFoldersCleanup(string volumePath)
        {
            // Works directly on the volume's files at its path, not through the server.
            IFileSystem fs = VolumeMountingUtils.MountVolume(new NativeFileSystem(ToolsEntryPoint.ThreadPool), volumePath);

            bool actionsTaken = false;

            // The |= operator on bool evaluates both sides, so all four steps run even after one
            // has acted. The result is true if any step did something.
            actionsTaken |= MoveIfExist(fs, "ExportedCvd\\", "CVD\\");
            actionsTaken |= MoveIfExist(fs, "Exported_BI\\", "BI\\");
            actionsTaken |= DeleteIfExists(fs, StringUtils.ConcatPath("NonSis", "ExportedCvds"));
            actionsTaken |= DeleteIfExists(fs, StringUtils.ConcatPath("NonSis", "ExportedLayers"));

            return actionsTaken;
        }

        private static bool MoveIfExist(IFileSystem fileSystem, string src, string dst)
        {
            var srcProps = new FileProperties {path = src};

            if (!fileSystem.Exists(srcProps))
            {
                return false;
            }

            // Refuses to move onto an existing target. Any earlier steps in DoFoldersCleanup have
            // already run by the time this throws.
            if (fileSystem.Exists(new FileProperties {path = dst}))
            {
                throw new SyntaxException(string.Format("Unable to move '{0}' to '{1}', target already exist!",
                    src, dst));
            }

            Console.WriteLine("Moving '{0}' to '{1}' ..", src, dst);
            fileSystem.MoveDir(src, dst);
            return true;
        }

        private static bool DeleteIfExists(IFileSystem fileSystem, string path)
        {
            var props = new FileProperties {path = path};
            if (!fileSystem.Exists(props))
            {
                return false;
            }

            Console.WriteLine("Deleting '{0}' ..", path);
            // The delete is recursive, so it removes the folder together with everything inside
            // it.
            fileSystem.DeleteDir(props, true);
            return true;
        }
    }
}
