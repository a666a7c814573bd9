/*
 * Removes, from each manifest layer of one CVD, the nodes whose paths fall under a configured
 * folder, and measures how much storage that frees. Run starts only if the pre-action succeeds,
 * and from then on the post-action always runs and learns whether an exception occurred.
 * ProcessCvd walks the head layer and then each archived layer. It points a single
 * CvdNodeProcessor at each layer in turn, so its per-path record and byte counters carry across
 * layers. The processor is handed to the inherited ProcessManifest and DeleteFiles and supplies
 * the per-node decisions and delete operations of INodeProcessor. It also tallies certain,
 * doubtful and assured savings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ApplyPolicy
{
    /// <summary>
    /// This logic removed the approximate size of an exclude list 
    /// by changing a specific folder that is defined by the manifest.
    /// </summary>
    public class ApplyPolicyLogic : ApplyLogic
    {
        #region Const

        /// <summary>
        /// Flattening file system of the CVD; it supplies the head version, the list of archived
        /// versions and the file openers for each layer.
        /// </summary>
        private readonly IFlatteningFileSystem ffs;
        private readonly PvdId cvdId;
        private readonly IDedupFileSystem dedupFileSystem;
        /// <summary>
        /// Path prefix, compared without regard to case, that selects the nodes the policy removes.
        /// </summary>
        private readonly string folderToBeremoved;

        #endregion

        #region Members

        /// <summary>
        /// Created anew by each ProcessCvd call and null until then, so the size properties below
        /// can be read only after Run has reached processing.
        /// </summary>
        private CvdNodeProcessor nodeProcessor;
        /// <summary>
        /// Must return true before any layer is touched; if it returns false, Run gives up without
        /// calling postAction.
        /// </summary>
        private readonly Func<bool> preAction;
        /// <summary>
        /// Receives true only when processing threw an exception; a normal false result from
        /// ProcessCvd still passes false.
        /// </summary>
        private readonly Action<bool> postAction;
        private readonly bool dryRun;

        #endregion

        #region Ctor

        public ApplyPolicyLogic(
            IDedupFileSystem dedupFileSystem, 
            FlatteningFileSystem ffs, 
            PvdId cvdId, 
            bool dryRun,
            string folderToBeremoved,
            string filter,
            Func<bool> preAction,
            Action<bool> postAction)
            : base(GetRawFileSystem(ffs), dryRun, filter)
        {
            this.dedupFileSystem = dedupFileSystem;
            this.ffs = ffs;
            this.dryRun = dryRun;
            this.folderToBeremoved = folderToBeremoved;
            this.cvdId = cvdId;
            this.preAction = preAction;
            this.postAction = postAction;
        }

        /// <summary>
        /// Static because it runs while the base-class arguments are built, before any instance
        /// field is set. It wraps ffs in a LayeredFileSystem only to reach its underlying file
        /// system, which is what the base class receives.
        /// </summary>
        private static IFileSystem GetRawFileSystem(FlatteningFileSystem ffs)
        {
            var mountedFs = new LayeredFileSystem(ffs);
            return mountedFs.UnderlyingFileSystem;
        }

        #endregion

        public bool Run()
        {
            var error = false;

            if (!preAction())
            {
                Console.WriteLine("Could not auto suspend CVD {0}.", cvdId);
                return false;
            }

            try
            {
                return ProcessCvd();
            }
            catch (Exception e)
            {
                // Any exception ends the run with false, including a FileNotFoundException from
                // the processor's metadata or version lookups. The finally block still reports the
                // failure through postAction(true).
                Console.WriteLine("Unexpected error: " + e);
                error = true;
                return false;
            }
            finally
            {
                postAction(error);
            }
        }

        private bool ProcessCvd()
        {
            // begin with the head version
            nodeProcessor = new CvdNodeProcessor(dedupFileSystem, ffs, writeableFileSystem, this);
            // The head layer is mounted at the CVD's Machine folder plus the head version, which
            // matches the processor's initial active layer set in its constructor.
            var mountedDedupFileSystem = new MountedFileSystem(dedupFileSystem, StaticUtils.ConstructCvdPath(cvdId) + @"\Machine\" + ffs.GetHead());
            Console.WriteLine("Processing maifest layer: top layer");
            var actionTaken = ProcessLayer(nodeProcessor, mountedDedupFileSystem);

            // then iterate over the archived folders, sorted in ascending version
            var fileLocationsArchive = ffs.GetArchivedVersionsWithLocation();
            // Layers are visited in the order GetArchivedVersionsWithLocation returns them.
            // SetActiveLayer must come before the mount and ProcessLayer, so that the manifest,
            // the file opener and the version checks all refer to the same layer.
            foreach (var fileLocation in fileLocationsArchive)
            {
                Console.WriteLine("Processing maifest layer: {0}", fileLocation);
                nodeProcessor.SetActiveLayer(fileLocation);
                mountedDedupFileSystem = new MountedFileSystem(dedupFileSystem, StaticUtils.ConstructCvdPath(cvdId) + @"\Machine\" + fileLocation.Location);
                // The non-short-circuit |= makes every layer run even after an earlier one
                // reported action; the result is true if any layer took action.
                actionTaken |= ProcessLayer(nodeProcessor, mountedDedupFileSystem);
            }

            // The range is printed only in a dry run. The lower bound counts data found only in
            // the mounted CVD, and the upper bound adds data also held in the dedup root, which
            // may stay in use elsewhere. Example: 2,097,152 certain and 1,048,576 doubtful bytes
            // print at least 2,048KB and at most 3,072KB; integer division drops any partial
            // kilobyte.
            if (dryRun)
            {
                Console.WriteLine("Apply policy statistics:");
                Console.Write("After assign policy at least {0}KB will be removed ",
                              string.Format("{0:#,###0}", nodeProcessor.CertainDeltaSize / 1024L));
                Console.WriteLine(" (At most {0}KB).", string.Format("{0:#,###0}", nodeProcessor.DoubtDeltaSize / 1024L));
            }
            return actionTaken;
        }

        public long CertainDeltaSize
        {
            get { return nodeProcessor.CertainDeltaSize; }
        }

        /// <summary>
        /// Certain plus doubtful bytes: the upper bound of what the policy may free, accumulated
        /// over all layers processed so far.
        /// </summary>
        public long DoubtDeltaSize
        {
            get { return nodeProcessor.DoubtDeltaSize; }
        }

        /// <summary>
        /// Certain bytes plus the doubtful bytes whose data the dedup store no longer held when
        /// CalculateAssuredSize checked it.
        /// </summary>
        public long AssuredtDeltaSize
        {
            get { return nodeProcessor.AssuredtDeltaSize; }
        }

        /// <summary>
        /// Returns false without deleting anything when the layer's own manifest cannot be opened.
        /// When the inherited ProcessManifest reports action, the layer's delta manifest is passed
        /// to DeleteFiles and then removed.
        /// </summary>
        private bool ProcessLayer(CvdNodeProcessor nodeProcessor, MountedFileSystem mountedDedupFileSystem)
        {
            // open manifest for processing
            IStreamingManifest manifest = LoadManifest(nodeProcessor);
            if (manifest == null)
            {
                Console.WriteLine("Error loading manifest.");
                return false;
            }

            // process manifest
            var actionTaken = ProcessManifest(manifest, nodeProcessor, mountedDedupFileSystem);

            if (actionTaken)
            {
                var deltaManifest = LoadDeltaManifest(nodeProcessor);
                DeleteFiles(deltaManifest, nodeProcessor, mountedDedupFileSystem);
                nodeProcessor.DeleteDeltaManifest();
                // Must follow DeleteFiles, because it counts only signatures the dedup store no
                // longer holds once the deletions are done.
                nodeProcessor.CalculateAssuredSize();

                // The reported figure is cumulative across the layers processed so far, not only
                // this layer's release.
                Console.WriteLine("{0} tool for CVD {1} released {2}KB of storage.", typeof (ApplyPolicy).Name, cvdId,
                                  string.Format("{0:#,###0}", nodeProcessor.AssuredtDeltaSize/1024L));
            }
            else
            {
                Console.WriteLine("{0} tool for CVD {1} released no data.", typeof(ApplyPolicy).Name, cvdId);
            }

            return actionTaken;
        }

        /// <summary>
        /// Looks the manifest up through the layer view and rejects it unless it was found in
        /// exactly the active version. With active version 5, a manifest found in version 3 belongs
        /// to another layer, so null is returned. The probe stream is disposed, and the manifest is
        /// reopened as a streaming manifest through the layer's file opener.
        /// </summary>
        private static IStreamingManifest LoadManifest(CvdNodeProcessor nodeProcessor)
        {
            // create node for manifest itself
            var manifestFetcher = new OpenFileFetcher();
            nodeProcessor.ActiveLayeredFileSystem.TryFetchFile(new FileProperties { path = "manifest", type = FileType.MANIFEST_FILE }, manifestFetcher);

            if (manifestFetcher.Result == null || int.Parse(manifestFetcher.FoundVersion) != nodeProcessor.ActiveVersion)
            {
                Console.WriteLine("ERROR: Unable to open manifest file at layer {0} - file not found", nodeProcessor.ActiveVersion);
                return null;
            }
            manifestFetcher.Result.Dispose();

            return ManifestUtils.GetBinaryStreamingManifest(nodeProcessor.ActiveFileOpener, "manifest");
        }

        /// <summary>
        /// Same probe-and-reopen sequence as LoadManifest, applied to the delta manifest that
        /// ProcessLayer hands to DeleteFiles.
        /// </summary>
        private static IStreamingManifest LoadDeltaManifest(CvdNodeProcessor nodeProcessor)
        {
            // create node for manifest itself
            var manifestFetcher = new OpenFileFetcher();
            nodeProcessor.ActiveLayeredFileSystem.TryFetchFile(new FileProperties { path = "manifest.DeltaApplyPolicy", type = FileType.MANIFEST_FILE }, manifestFetcher);

            if (manifestFetcher.Result == null || int.Parse(manifestFetcher.FoundVersion) != nodeProcessor.ActiveVersion)
            {
                Console.WriteLine("ERROR: Unable to open manifest file at layer {0} - file not found", nodeProcessor.ActiveVersion);
                return null;
            }
            manifestFetcher.Result.Dispose();

            return ManifestUtils.GetBinaryStreamingManifest(nodeProcessor.ActiveFileOpener, "manifest.DeltaApplyPolicy");
        }

        #region Inner Classes

        /// <summary>
        /// Holds the state for all layers of one run: the active layer view, the per-path record of
        /// nodes already judged, and the three byte counters. SetActiveLayer switches the single
        /// instance between layers.
        /// </summary>
        private sealed class CvdNodeProcessor : INodeProcessor
        {
            #region Consts

            private readonly IFlatteningFileSystem ffs;
            private readonly IDedupFileSystem dedupFileSystem;
            private readonly ApplyPolicyLogic applyPolicyLogic;
            private readonly IFileSystem writeableFileSystem;

            #endregion

            #region Members

            private ILayeredFileSystem layeredFileSystem;

            /// <summary>
            /// Keyed by manifest path; a later record for the same path replaces the earlier one.
            /// </summary>
            private readonly IDictionary<string, ProcessedData> processedNodes;

            private IFileOpener fileOpener;
            private int activeVersion;
            private long certainDeltaSize;
            private long doubtDeltaSize;
            private long assuredDeltaSize;
            /// <summary>
            /// Data signatures already added to assuredDeltaSize, so that repeated
            /// CalculateAssuredSize calls across layers count each signature once.
            /// </summary>
            private readonly HashSet<Signature> assuredSignatures = new HashSet<Signature>();

            #endregion

            #region Ctor

            public CvdNodeProcessor(IDedupFileSystem dedupFileSystem, IFlatteningFileSystem ffs, IFileSystem writeableFileSystem, ApplyPolicyLogic applyPolicyLogic)
            {
                this.dedupFileSystem = dedupFileSystem;
                this.ffs = ffs;
                this.writeableFileSystem = writeableFileSystem;
                this.applyPolicyLogic = applyPolicyLogic;

                processedNodes = new Dictionary<string, ProcessedData>();

                // Starts on the head layer, the one ProcessCvd processes first.
                SetActiveLayer(null);
            }

            /// <summary>
            /// Directory records keep NullSignature as data and 0 as size, so AlreadyProcessed
            /// compares only their meta signature and version.
            /// </summary>
            private struct ProcessedData
            {
                public Signature DataSig { get; private set; }
                public Signature MetaSig { get; private set; }
                public long Size { get; private set; }
                public int Version { get; private set; }
                public bool SizeSavingDoubt { get; private set; }

                public ProcessedData(Signature metaSig, int version)
                    : this(Signature.NullSignature, metaSig, 0, version, false)
                {
                }

                public ProcessedData(Signature dataSig, Signature metaSig, long size, int version, bool sizeSavingDoubt)
                    : this()
                {
                    DataSig = dataSig;
                    MetaSig = metaSig;
                    Size = size;
                    Version = version;
                    SizeSavingDoubt = sizeSavingDoubt;
                }
            }

            /// <summary>
            /// The version string is the one reported for the layer where the node was found; it
            /// must parse as an integer, or int.Parse throws.
            /// </summary>
            private void AddProcessedEntry(ManifestNode node, string version, bool sizeSavingDoubt)
            {
                if (node.Type == EntryType.File)
                {
                    var fileNode = (FileEntry)node;
                    processedNodes[node.Path] = new ProcessedData(fileNode.DataSignature, node.MetaSignature, fileNode.Size,
                                                                  int.Parse(version), sizeSavingDoubt);
                }
                else
                {
                    processedNodes[node.Path] = new ProcessedData(node.MetaSignature, int.Parse(version));
                }
            }

            /// <summary>
            /// A node counts as processed only when its path was recorded from a layer no newer
            /// than the active one and its meta signature still matches. Files must also match data
            /// signature and size. Example: a record from version 7 is ignored while version 3 is
            /// active, whereas a record from version 2 with equal signatures returns true.
            /// </summary>
            private bool AlreadyProcessed(ManifestNode node)
            {
                // see that the node path already exists in the dict
                ProcessedData processedData;
                if (!processedNodes.TryGetValue(node.Path, out processedData))
                {
                    return false;
                }

                // see that it was not attained from a newer layer
                if (processedData.Version > activeVersion)
                {
                    return false;
                }

                // see that the metadata is the same
                if (node.MetaSignature != processedData.MetaSig)
                {
                    return false;
                }

                // if the node isn't a file, so we're safe to say that it has been processed
                if (node.Type != EntryType.File)
                {
                    return true;
                }

                // check that the data is the same
                var fileEntry = (FileEntry)node;
                return fileEntry.DataSignature == processedData.DataSig && fileEntry.Size == processedData.Size;
            }

            #endregion

            public ILayeredFileSystem ActiveLayeredFileSystem
            {
                get { return layeredFileSystem; }
            }

            public IFileOpener ActiveFileOpener
            {
                get { return fileOpener; }
            }

            public int ActiveVersion
            {
                get { return activeVersion; }
            }

            public long CertainDeltaSize
            {
                get { return certainDeltaSize; }
            }

            public long DoubtDeltaSize
            {
                get { return certainDeltaSize + doubtDeltaSize; }
            }

            public long AssuredtDeltaSize
            {
                get { return certainDeltaSize + assuredDeltaSize; }
            }

            /// <summary>
            /// Collapses doubtful records by data signature so that shared content is counted once,
            /// taking the size of the first record. Two paths sharing one data signature of 4,096
            /// bytes yield a single 4,096 entry.
            /// </summary>
            private Dictionary<Signature, long> DoubtSignatures
            {
                get
                {
                    return processedNodes.Values.Where(item => item.SizeSavingDoubt).GroupBy(item => item.DataSig).ToDictionary(group => group.Key, group => group.First().Size);
                }
            }

            /// <summary>
            /// A null layer selects the head view with the layered opener. Otherwise the archive's
            /// location, which must be a numeric version string, becomes the active version, and
            /// the archive's own opener is used.
            /// </summary>
            public void SetActiveLayer(ArchiveLocationInfo layer)
            {
                if (layer != null)
                {
                    // used for loading committed files
                    layeredFileSystem = new LayeredFileSystem((FlatteningFileSystem)ffs, layer.Location);
                    fileOpener = ffs.GetArchiveOpener(layer.ArchiveInfo);
                    activeVersion = int.Parse(layer.Location);
                }
                else
                {
                    // for usage with the GetHead
                    layeredFileSystem = new LayeredFileSystem((FlatteningFileSystem)ffs);
                    fileOpener = ffs.GetLayeredFileOpener();
                    activeVersion = int.Parse(ffs.GetHead());
                }
            }

            private bool ShouldNodeApplyPolicy(ManifestNode node)
            {
                // Both strings are lowercased, so the prefix match ignores case; directories are
                // judged by this prefix alone, with no filter.
                if (node.Path.ToLower().StartsWith(applyPolicyLogic.folderToBeremoved.ToLower()))
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Files must match the prefix and, when a filter is given, the regex too. The regex is
            /// tested against the path in its original case.
            /// </summary>
            private bool ShouldNodeApplyPolicy(ManifestNode node, Regex includeFilter)
            {
                if (includeFilter != null)
                {
                    if (node.Path.ToLower().StartsWith(applyPolicyLogic.folderToBeremoved.ToLower()) && includeFilter.IsMatch(node.Path))
                    {
                        return true;
                    }
                }
                else
                {
                    if (node.Path.ToLower().StartsWith(applyPolicyLogic.folderToBeremoved.ToLower()))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A directory already seen with the same metadata skips the metadata fetch. Otherwise
            /// FetchMeta confirms the metadata exists, throwing if it does not, and the node is
            /// recorded without doubt. Directories never add to the size counters.
            /// </summary>
            public bool ProcessDirectory(ManifestNode node, MountedFileSystem mountedDedupFileSystem)
            {
                // Usually we can tell by meta signature
                if (AlreadyProcessed(node))
                {
                    return ShouldNodeApplyPolicy(node);
                }

                var metaDataFetcher = FetchMeta(node.Path, node.MetaSignature);
                AddProcessedEntry(node, metaDataFetcher.FoundVersion, false);
                return ShouldNodeApplyPolicy(node);
            }

            public bool ProcessFile(FileEntry node, MountedFileSystem mountedDedupFileSystem, Regex includeFilter)
            {
                // A file already recorded returns its decision without touching the counters, so a
                // file shared by several layers is measured once.
                if (AlreadyProcessed(node))
                {
                    return ShouldNodeApplyPolicy(node, includeFilter);
                }

                if (ShouldNodeApplyPolicy(node, includeFilter))
                {
                    // Check if the file data exists in the dedup root.
                    using (var streamInCvd = dedupFileSystem.OpenFileRead(node.ToFileProperties(), true))
                    {
                        if (streamInCvd != null)
                        {
                            doubtDeltaSize += streamInCvd.Length;
                            AddProcessedEntry(node, GetVersionOfFile(node.ToFileProperties()), true);
                            return true;
                        }

                        // Check if the file is in the CVD mounted file system. (dedup doesn't have it due to confract)
                        using (var streamInCvdMounted = mountedDedupFileSystem.OpenFileRead(node.ToFileProperties()))
                        {
                            if (streamInCvdMounted != null)
                            {
                                certainDeltaSize += streamInCvdMounted.Length;
                                AddProcessedEntry(node, GetVersionOfFile(node.ToFileProperties()), false);
                                return true;
                            }
                        }
                    }
                }
                // A file outside the policy, or one whose data is found in neither place, returns
                // false and is not recorded, so later layers examine it again.
                return false;
            }

            #region Extra services

            /// <summary>
            /// Adds each distinct doubtful signature at most once, and only if the dedup store no
            /// longer holds it. dedupFileSystem must be a DedupFileSystem, or the cast throws
            /// InvalidCastException.
            /// </summary>
            public void CalculateAssuredSize()
            {
                // remove the content that exists somewhere that is not garbage collected dedup store.
                foreach (var doubt in DoubtSignatures)
                {
                    if (!assuredSignatures.Contains(doubt.Key) && !((DedupFileSystem)dedupFileSystem).Exists(doubt.Key))
                    {
                        assuredSignatures.Add(doubt.Key);
                        assuredDeltaSize += doubt.Value;
                    }
                }
            }

            /// <summary>
            /// Finds the version folder holding the current manifest and renames that manifest to a
            /// backup tagged with the current UTC file time. Only then does it move
            /// manifest.ApplyPolicy into its place, because the rename frees the target path first.
            /// The delta manifest is moved beside it in the same version folder.
            /// </summary>
            public void ApplyManifestFixes()
            {
                // Move the head manifest  
                var version = GetVersionOfFile(new FileProperties { path = "manifest", type = FileType.MANIFEST_FILE });
                var pathToManifest = StringUtils.ConcatPath(version, "manifest");
                var pathToOld = StringUtils.ConcatPath(version, "manifest") + ".DeltaApplyPolicy";
                var backupManifestName = string.Format("{0}.{1}.before-apply-policy",pathToManifest , DateTime.UtcNow.ToFileTime());

                writeableFileSystem.MoveFile(new FileProperties { path = pathToManifest }, backupManifestName);
                writeableFileSystem.MoveFile(new FileProperties { path = "manifest.ApplyPolicy" }, pathToManifest);
                writeableFileSystem.MoveFile(new FileProperties { path = "manifest.DeltaApplyPolicy" }, pathToOld);
            }

            /// <summary>
            /// Discards both work manifests when no changes are kept.
            /// </summary>
            public void NoManifestFixes()
            {
                writeableFileSystem.DeleteFile(new FileProperties { path = "manifest.ApplyPolicy" });
                writeableFileSystem.DeleteFile(new FileProperties { path = "manifest.DeltaApplyPolicy" });
            }

            /// <summary>
            /// Deletes the delta manifest from the version folder where the current manifest was
            /// found.
            /// </summary>
            public void DeleteDeltaManifest()
            {
                var version = GetVersionOfFile(new FileProperties { path = "manifest", type = FileType.MANIFEST_FILE });
                writeableFileSystem.DeleteFile(new FileProperties { path = GetFilename(version, "manifest.DeltaApplyPolicy") });
            }

            /// <summary>
            /// Remote storage failures propagate and stop the run; any other failure is logged and
            /// swallowed, so the remaining deletions continue.
            /// </summary>
            public void DeleteFile(string path, IFileSystem mountedDedupFileSystem)
            {
                try
                {
                    mountedDedupFileSystem.DeleteFile(FileProperties.DiskOnly(path));
                }
                catch (RemoteStorageException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Console.WriteLine(ToolsCommonUtils.AddExceptionDataToMessage(string.Format("Unable to delete filre entry at {0}. Original message was: {1}.", path, e.Message), e));
                }
            }

            /// <summary>
            /// Same error handling as DeleteFile.
            /// </summary>
            public void DeleteDir(string path, IFileSystem mountedDedupFileSystem)
            {
                try
                {
                    mountedDedupFileSystem.DeleteDir(FileProperties.DiskOnly(path), false);
                }
                catch (RemoteStorageException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Console.WriteLine(ToolsCommonUtils.AddExceptionDataToMessage(string.Format("Unable to delete filre entry at {0}. Original message was: {1}.", path, e.Message), e));
                }
            }

            #endregion

            #region Private Helpers

            private static string GetFilename(string version, string path)
            {
                return StringUtils.ConcatPath(version, path);
            }

            /// <summary>
            /// Throws FileNotFoundException when the fetch yields no metadata for the path and
            /// signature; the exception ends the run through Run's catch.
            /// </summary>
            private MetaDataFetcher FetchMeta(string path, Signature metaSignature)
            {
                var fetcher = new MetaDataFetcher(new NullMetaDataCacheWriter());
                layeredFileSystem.TryFetchFile(new FileProperties { path = path, signature = metaSignature, size = 0, type = FileType.DiskOnlyData }, fetcher);

                if (fetcher.Result != null)
                {
                    return fetcher;
                }

                throw new FileNotFoundException(path);
            }

            /// <summary>
            /// Returns the version string the layered lookup reported for the file, or throws
            /// FileNotFoundException when the file is not found.
            /// </summary>
            private string GetVersionOfFile(FileProperties properties)
            {
                var fetcher = new FindFileFetcher();
                layeredFileSystem.TryFetchFile(properties, fetcher);

                if (fetcher.Exists)
                {
                    return fetcher.FoundVersion;
                }
                throw new FileNotFoundException(properties.path);
            }

            /// <summary>
            /// Only checks existence and keeps the version it was called with; it opens no stream.
            /// </summary>
            private sealed class FindFileFetcher : ILayeredFileFetcher
            {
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

            #endregion
        }

        #endregion
    }
}
