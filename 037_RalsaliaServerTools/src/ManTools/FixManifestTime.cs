/*
 * Command-line repair tool that rewrites the head manifest of one CVD, replacing node create and
 * modify times that TimeUtils.FileTimeToDateTime rejects. Main reads a volume root and a CVD id.
 * Run mounts a volume holding the CVD (specific volume first, then the fallback), checks that the
 * machine directory exists, and mounts the head directory under it. FixManifest streams every node
 * from the existing manifest into a temporary manifest, patching bad times from the other time
 * field. It then renames the original to a timestamped backup and moves the temporary file into
 * its place, so the manifest is swapped only after the new one is fully written.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ManTools
{
    public class FixManifestTime
    {
        /// <summary>
        /// Volume root from the command line, used for both mounting attempts.
        /// </summary>
        private readonly string root;

        /// <summary>
        /// CVD whose head manifest is repaired.
        /// </summary>
        private readonly PvdId cvdId;

        public static void Main(string[] args)
        {
            // Fewer than two arguments only prints usage; arguments after the second are ignored.
            if (args.Length < 2)
            {
                PrintUsage();
                return;
            }

            string volumeRoot = args[0];
            var cvdID = PvdId.Parse(args[1]);

            Console.WriteLine("Processing CVD {0}", cvdID);

            var tool = new FixManifestTime(volumeRoot, cvdID);
            tool.Run();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <any-volume-root> <cvd-id>", typeof(FixManifestTime).Name);
        }

        public FixManifestTime(string root, PvdId cvdId)
        {
            this.root = root;
            this.cvdId = cvdId;
        }

        private void Run()
        {
            Console.WriteLine("Using spcific volume '{0}' for CVD lookup", root);
            // A null result from the specific-volume mount falls back to MountVolumeOfCvd; only a
            // second null ends the run.
            IDedupFileSystem volumeFileSystem = VolumeMountingUtils.MountSpecificVolumeOfCvd(root, cvdId);
            if (volumeFileSystem == null)  //fallback
            {
                volumeFileSystem = VolumeMountingUtils.MountVolumeOfCvd(root, cvdId);
            }

            if (volumeFileSystem == null)
            {
                Console.WriteLine("Unable to find CVD {0} - please enter correct CVD ID", cvdId);
                return;
            }

            string path = StaticUtils.ConstructMachinePath(cvdId);

            if (!volumeFileSystem.IsDir(path))
            {
                Console.WriteLine("CVD {0} was not found", cvdId);
                return;
            }

            // The cast throws InvalidCastException if the machine file system is of another type;
            // the flattening type is needed for GetHead.
            var flatteningFileSystem = (FlatteningFileSystem)CvdAccessor.CreateMachineFileSystem(ToolsEntryPoint.CommonEnvironment, cvdId, volumeFileSystem, volumeFileSystem);

            string head = flatteningFileSystem.GetHead();
            string mountPath = Ralsalia.Common.StringUtils.ConcatPath(path, head);

            const string manifest = "manifest";
            // The backup name carries the current UTC time as FILETIME ticks, so repeated runs do
            // not overwrite earlier backups.
            string manifestBackupPath = string.Format("{0}.{1}.before-integrity-fix", manifest, DateTime.UtcNow.ToFileTime());

            // The three names are relative and resolve under the head directory through
            // MountedFileSystem.
            FixManifest(new MountedFileSystem(volumeFileSystem, mountPath), manifest, "manifest.FixTime.tmp", manifestBackupPath);
        }

        private void FixManifest(IFileSystem mountedFileSystem, string originalManifestPath, string tempManifestPath, string manifestBackupPath)
        {
            IStreamingManifest inputManifest = ManifestUtils.GetBinaryStreamingManifest(mountedFileSystem, originalManifestPath);

            using (var outputManifest = new BinaryStreamingWriteManifest(mountedFileSystem, tempManifestPath))
            {
                foreach (ManifestNode node in inputManifest)
                {
                    // The converted values are discarded: a time counts as valid only if
                    // conversion does not throw ArgumentOutOfRangeException, and any other
                    // exception ends the run before the original manifest is moved.
                    bool createTimeValid = true;
                    bool modifyTimeValid = true;
                    try
                    {
                        TimeUtils.FileTimeToDateTime(node.CreateTime);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        createTimeValid = false;
                    }
                    try
                    {
                        TimeUtils.FileTimeToDateTime(node.ModifyTime);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        modifyTimeValid = false;
                    }

                    // Three repair cases: if only the create time is bad, it takes the modify
                    // time; if only the modify time is bad, it takes the create time; if both are
                    // bad, both become a zeroed FILETIME.
                    if (!createTimeValid || !modifyTimeValid)
                    {
                        Console.WriteLine("Node {0} has corrupted file times.", node.Path);
                        if (!createTimeValid)
                        {
                            if (!modifyTimeValid)
                            {
                                // both corrupted: set both to minimal value
                                node.ModifyTime = new FILETIME();
                            }

                            // modify time is basis for create time
                            node.CreateTime = node.ModifyTime;
                        }
                        else
                        {
                            // create time is basis for modify time
                            node.ModifyTime = node.CreateTime;
                        }
                    }

                    // Each node is written with its own Operation whether or not it was patched,
                    // so node count and order are preserved.
                    outputManifest.InsertNode(node, node.Operation);
                }

                // The new manifest is finalized before the writer is disposed and before the file
                // moves below.
                outputManifest.FinalizeManifest();
            }

            // The original is renamed to the backup before the temporary file takes its name; if
            // the second move fails, the original data is still under the backup name.
            mountedFileSystem.MoveFile(new FileProperties { path = originalManifestPath }, manifestBackupPath);
            mountedFileSystem.MoveFile(new FileProperties { path = tempManifestPath }, originalManifestPath);
        }
    }
}
