/*
 * Runs a command-line tool that cleans files out of a CVD by applying a policy to its manifest.
 * Main parses the options and four positional arguments into one static parameter object, then
 * mounts the volume that holds the CVD. It builds a flattening machine file system and hands both
 * to ApplyPolicyLogic, passing prepare and finish callbacks that call the management server only
 * in operational runs. ApplyLogic streams an input manifest through an INodeProcessor and writes
 * the kept entries to a policy manifest and every entry to a delta manifest. It then asks the
 * processor to apply or skip the manifest fixes, while DeleteFiles removes deleted files and any
 * directory left with no kept file. A dry run only prints what would be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;


namespace Ralsalia.Server.Tools.ApplyPolicy
{
    /// <summary>
    /// Logic variance: Directory depth/predefined extension list/predefined file name list.
    /// </summary>
    [DevTool("Storage", "Perform historical changes on CVD: clean files by name, pattern, extension")]
    public class ApplyPolicy
    {
        #region Constants

        /// <summary>
        /// Option names are lowercase because ParseParameters compares them against the lowercased
        /// argument, so "-fileFilter" on the command line matches FileFilter.
        /// </summary>
        private const string DryRun = "-dry";
        private const string FileFilter = "-filefilter";

        #endregion //Constants

        #region Parameters

        /// <summary>
        /// Shared static state: ParseParameters fills it, and RunApplyPolicy and the prepare/finish
        /// lambdas read it later.
        /// </summary>
        private static readonly ApplyPolicyParameters parameters = new ApplyPolicyParameters();

        private class ApplyPolicyParameters
        {
            public bool dryRun;
            public string root;
            public string mgmtServerAddr;
            public long cvdId;
            public string folder;
            /// <summary>
            /// Count of required positional arguments: volume root, management server address, CVD
            /// id and folder path.
            /// </summary>
            public ushort numOfParameters = 4;
            /// <summary>
            /// The value ".*" means no filter: ApplyLogic builds no Regex for it, so its
            /// includeFilter stays null.
            /// </summary>
            public string filterFile = ".*";
        }

        #endregion //Parameters

        public static void Main(string[] args)
        {
            // This counts options too, so "-dry a b c" passes here and is then rejected by
            // ParseParameters, because after the option only 3 of the 4 positional arguments
            // remain.
            if (args.Length < parameters.numOfParameters)
            {
                PrintUsage();
                return;
            }

            // An InputException prints the usage text, and any other exception is printed whole.
            // Neither path waits for a key press.
            try
            {
                /*********Input********/
                ParseParameters(args);

                Console.WriteLine("Processing CVD {0}", parameters.cvdId);
                if (RunApplyPolicy(parameters.root, parameters.cvdId)) //dry/clean mode
                {
                    Console.WriteLine("New CVD policy was applied.");
                }
                else
                {
                    Console.WriteLine("No change to CVD during this run.");
                }
                Console.WriteLine("Press any key to exit.");
                Console.ReadLine();
            }
            catch (InputException ex)
            {
                Console.WriteLine("Invalid program parameter(s): {0} \n", ex.Message);
                PrintUsage();
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("Unhandled exception: {0}", e);
                return;
            }
        }

        /// <summary>
        /// Returns false without touching anything when the volume holding the CVD cannot be
        /// mounted, which shows up as a null result.
        /// </summary>
        private static bool RunApplyPolicy(string root, long pvdId)
        {
            Console.WriteLine("Starting Apply Policy tool on CVD:{0}", pvdId);

            Console.WriteLine("Volume root:{0}", root);
            Console.WriteLine("Volume root:{0}", root);
            Console.WriteLine("Mode: {0}", parameters.dryRun ? "dry run" : "operational run");
            Console.WriteLine("File Filter: {0}", parameters.filterFile == ".*" ? "no file filter" : parameters.filterFile);

            var id = new PvdId(pvdId);

            var mountedFs = VolumeMountingUtils.MountVolumeOfCvd(root, id);
            if (mountedFs == null)
            {
                Console.WriteLine("Unable to find CVD {0} - please enter correct CVD ID", id);
                return false;
            }

            return RunApplyPolicyLogic(id, mountedFs);
        }

        private static bool RunApplyPolicyLogic(PvdId cvdId, IDedupFileSystem mountedVolume)
        {
            var machineRelativeFilePath = StaticUtils.ConstructMachinePath(cvdId);

            // The machine path is checked on the mounted volume before a machine file system is
            // created for it.
            if (!mountedVolume.IsDir(machineRelativeFilePath))
            {
                Console.WriteLine("CVD {0} was not found", cvdId);
                return false;
            }

            // The cast throws InvalidCastException if the factory returns another type, and Main's
            // general handler then reports it.
            var machineFs = (FlatteningFileSystem)CvdAccessor.CreateMachineFileSystem(ToolsEntryPoint.CommonEnvironment, cvdId, mountedVolume, mountedVolume);

            // In a dry run prepare always returns true and finish does nothing, so fix mode is
            // never entered on the management server. In an operational run finish gets the run's
            // bool result and two empty signature arrays.
            Func<bool> prepare = !parameters.dryRun ? () => CvdSuspensionUtil.PrepareForCvdFixMode(parameters.mgmtServerAddr, parameters.cvdId) : (Func<bool>)(() => true);
            Action<bool> finish = !parameters.dryRun ? l => CvdSuspensionUtil.FinishCvdFixMode(parameters.mgmtServerAddr, parameters.cvdId, l, new Signature[0], new Signature[0]) : (Action<bool>)(l => { });

            var procedure = new ApplyPolicyLogic(mountedVolume, machineFs, cvdId, parameters.dryRun, parameters.folder, parameters.filterFile, prepare, finish);

            return procedure.Run();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] <volume-root> <mgmt-server-addr> <cvd-id> <folder path>", typeof(ApplyPolicy).Name);
            Console.WriteLine("Options: -dry\t\t\t\t\t\t\t\t   only shows the statistics regarding the removal candidate folder,");
            Console.WriteLine("         -fileFilter <regex filter>             Apply policy only on files that match provided filter.");
        }

        /// <summary>
        ///     Parse parameters
        /// </summary>
        /// <param name="args">program Parameters to parse</param>
        private static void ParseParameters(string[] args)
        {
            int pos = 0;

            // Options must come before the positional arguments. Each unknown "-" argument throws,
            // and -fileFilter takes the next argument as its regex.
            while (args[pos].StartsWith("-"))
            {
                switch (StringUtils.ToLower(args[pos]))
                {
                    case DryRun:
                        parameters.dryRun = true;
                        ++pos;
                        break;
                    case FileFilter:
                        parameters.filterFile = args[++pos];
                        ++pos;
                        break;
                    default: // unknown option
                        throw new InputException("Unknown option: " + args[pos]);
                }
            }

            // Extra trailing arguments beyond the four positional ones are ignored.
            if (args.Length < pos + parameters.numOfParameters)
            {
                throw new InputException("One of the required parameters is missing.");
            }

            parameters.root = args[pos++];
            parameters.mgmtServerAddr = args[pos++];
            // A non-numeric CVD id throws FormatException rather than InputException, so Main
            // prints it as an unhandled exception without the usage text.
            parameters.cvdId = Int64.Parse(args[pos++]);
            parameters.folder = args[pos++];

        }
    }

    /// <summary>
    ///     Program Parameters Exception
    /// </summary>
    public class InputException : Exception
    {
        public InputException(string message)
            : base(message)
        {
        }

    }

    /// <summary>
    /// Shared manifest-processing logic. Subclasses call ProcessManifest or DeleteFiles with their
    /// own INodeProcessor.
    /// </summary>
    public abstract class ApplyLogic
    {
        protected readonly IFileSystem writeableFileSystem;
        private readonly bool dryRun;
        private readonly Regex includeFilter;

        protected const string AfterApplyPolicyManifestSuffix = ".ApplyPolicy";
        protected const string DeltaApplyPolicyManifestSuffix = ".DeltaApplyPolicy";

        protected ApplyLogic(IFileSystem writeableFileSystem, bool dryRun, string filtger)
        {
            this.writeableFileSystem = writeableFileSystem;
            this.dryRun = dryRun;
            // Only a real filter is compiled. With ".*" ProcessFile receives a null filter.
            if (filtger != ".*")
            {
                this.includeFilter = new Regex(filtger);
            }
        }

        /// <summary>
        /// Each directory entry is first marked as removable (true). A file with the Delete
        /// operation is deleted, and any other file marks as needed (false) every directory
        /// recorded so far whose path is a string prefix of its own. Example: "/a" and "/a/b" are
        /// recorded, then kept file "/a/c.txt" clears only "/a", so "/a/b" is deleted at the end.
        /// Only directories that come before the file in the manifest can be cleared.
        /// </summary>
        protected void DeleteFiles(IStreamingManifest inputManifest, INodeProcessor nodeProcessor, MountedFileSystem mountedDedupFileSystem)
        {
            var unnecessaryPathPrefixes = new Dictionary<string,bool>();
            var toBeRemovedPathPrefixes = new List<string>();

            foreach (var node in inputManifest)
            {
                try
                {
                    if (node.Type == EntryType.Directory)
                    {
                        unnecessaryPathPrefixes[node.Path] = true;
                    }

                    if (node.Type == EntryType.File)
                    {
                        if (node.Operation == ManifestOperation.Delete)
                        {
                            nodeProcessor.DeleteFile(node.Path, mountedDedupFileSystem);
                        }
                        else
                        {
                            // Matches are collected first and updated afterwards, so the
                            // dictionary is never written while it is being enumerated.
                            toBeRemovedPathPrefixes.Clear();
                            foreach (var pathPrefix in unnecessaryPathPrefixes)
                            {
                                if (node.Path.StartsWith(pathPrefix.Key))
                                {
                                    toBeRemovedPathPrefixes.Add(pathPrefix.Key);
                                }
                            }

                            foreach (var prefix in toBeRemovedPathPrefixes)
                            {
                                unnecessaryPathPrefixes[prefix] = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(ToolsCommonUtils.AddExceptionDataToMessage($"Unable to process manifest entry {node.Path}: ", e));
                }
            }

            // Walks the recorded directories in reverse of their enumeration order, so entries
            // recorded later are deleted first.
            foreach (var pathPrefix in this.Reverse(unnecessaryPathPrefixes))
            {
                if (pathPrefix.Value)
                {
                    nodeProcessor.DeleteDir(pathPrefix.Key, mountedDedupFileSystem);
                }
            }
        }

        /// <summary>
        /// Uses the sequence directly when it already is an IList, and otherwise copies it into a
        /// List first. Items are yielded lazily from the last to the first.
        /// </summary>
        private IEnumerable<T> Reverse<T>(IEnumerable<T> items)
        {
            var list = items as IList<T>;
            if (list == null)
            {
                list = new List<T>(items);
            }

            for (int i = list.Count - 1; i >= 0; i--)
            {
                yield return list[i];
            }
        }

        protected bool ProcessManifest(IStreamingManifest inputManifest, INodeProcessor nodeProcessor, MountedFileSystem mountedDedupFileSystem)
        {
            bool somethingWasAffected = false;

            // Neither manifest is created in a dry run. A using statement on null is allowed and
            // disposes nothing.
            using (var writeManifest = dryRun ? null : GetWriteManifest())
            {
                using (var deltaManifest = dryRun ? null : GetDeltaManifest())
                {
                    if (dryRun)
                    {
                        Console.WriteLine("Below files and folder are expected to be deleted:");
                    }

                    foreach (var node in inputManifest)
                    {
                        try
                        {
                            // ProcessNode is called in both modes. In a dry run its result only
                            // decides which entries are listed.
                            bool itemShouldBeRemovedFromManifest = ProcessNode(nodeProcessor, node, mountedDedupFileSystem);
                            if (!dryRun)
                            {
                                // The |= keeps the flag true once any single node has been
                                // removed.
                                somethingWasAffected |= this.HandleNodeApplication(nodeProcessor, writeManifest, deltaManifest, node, itemShouldBeRemovedFromManifest);
                            }
                            else if (itemShouldBeRemovedFromManifest)
                            {
                                Console.WriteLine(node.Path);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(ToolsCommonUtils.AddExceptionDataToMessage($"Unable to process manifest entry {node.Path}: ", e));
                        }
                    }

                    if (!dryRun)
                    {
                        // The manifests are finalized inside their using blocks, before disposal.
                        // Entries that threw are missing from both manifests.
                        FinalizeManifest(writeManifest);
                        FinalizeManifest(deltaManifest);
                    }
                }
            }

            // In an operational run exactly one of ApplyManifestFixes and NoManifestFixes is
            // called. In a dry run neither is called.
            if (somethingWasAffected && !dryRun)
            {
                nodeProcessor.ApplyManifestFixes();
            }

            if (!somethingWasAffected && !dryRun)
            {
                nodeProcessor.NoManifestFixes();
            }

            return somethingWasAffected;
        }

        private static void FinalizeManifest(IStreamingWriteManifest writeManifest)
        {
            if (writeManifest != null)
            {
                writeManifest.FinalizeManifest();
            }
        }

        /// <summary>
        /// A removed node goes only into the delta manifest, marked Delete, and returns true. A
        /// kept node goes into both manifests with its original source and returns false. The delta
        /// manifest therefore lists every processed node, and the policy manifest lists only the
        /// survivors.
        /// </summary>
        private bool HandleNodeApplication(INodeProcessor nodeProcessor, IStreamingWriteManifest writeManifest, IStreamingWriteManifest deltaManifest, ManifestNode node, bool excludeNodeFromPolicy)
        {
            if (excludeNodeFromPolicy)
            {
                // Record the operation we did (if any) in the ManifestFixes manifest stream.
                // If no operation was done - nothing changes in the delta manifest- and it only has the original entries.
                deltaManifest.InsertNode(node, ManifestOperation.Delete);
                return true;
            }
            else
            {
                writeManifest.InsertNode(node, node.Source); // write policy manifest with the original source- incase we need to send back to the CVD
                deltaManifest.InsertNode(node, node.Source);
                return false;
            }
        }

        /// <summary>
        /// Creates "manifest.ApplyPolicy" on the writeable file system, which holds the entries
        /// that remain after the policy.
        /// </summary>
        private IStreamingWriteManifest GetWriteManifest()
        {
            return new BinaryStreamingWriteManifest(writeableFileSystem,
                               "manifest" + AfterApplyPolicyManifestSuffix);
        }

        /// <summary>
        /// Creates "manifest.DeltaApplyPolicy", which records the kept entries plus the Delete
        /// markers.
        /// </summary>
        private IStreamingWriteManifest GetDeltaManifest()
        {
            var dxmb = new BinaryStreamingWriteManifest(writeableFileSystem,
                               "manifest" + DeltaApplyPolicyManifestSuffix);

            return dxmb;
        }

        /// <summary>
        /// Returns true when the node should be removed. Entry types other than Directory and File
        /// are always kept, and a processor exception is logged and also counts as keep, so in an
        /// operational run such a node is still written to both manifests.
        /// </summary>
        protected bool ProcessNode(INodeProcessor nodeProcessor, ManifestNode node, MountedFileSystem mountedDedupFileSystem)
        {
            try
            {
                switch (node.Type)
                {
                    case EntryType.Directory:
                        return nodeProcessor.ProcessDirectory(node, mountedDedupFileSystem);
                    case EntryType.File:
                        return nodeProcessor.ProcessFile((FileEntry)node, mountedDedupFileSystem, this.includeFilter);
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error processing node {0}.\n Original message:{1}", node.Path, e.Message);
                return false;
            }
        }
    }
}
