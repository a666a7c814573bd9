/*
 * Builds the manifest of local files that later commit and upload steps read. Mold reads the last
 * manifest and hard-link map from disk, then picks one of three passes: a full scan of every
 * snapshot volume, a light scan that rescans but reuses entries from the last manifest, or a
 * partial pass that applies only the reported change hints to the last manifest. Each pass ends in
 * CommitManifest, which writes the new manifest and hard-link map to disk and derives the local
 * components that the public properties expose. MoldForResume rebuilds those components from the
 * written files when they are not held in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using T = Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public partial class LocalManifestMolder : ILocalManifestMolder
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(LocalManifestMolder));
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();
        private IVssSnapshot snapshot = T.Self.GetVssSnapshot();
        private IPathLore paths = T.Self.GetPathLore();
        private IModificationMailbox modificationsMailbox =
            T.Self.CreateModificationMailbox();

        private IVolatileConfiguration configuration = T.Self.GetVolatileConfiguration();
        private IContainer container = T.Self.GetContainer();
        private IMarquee marquee = T.Self.GetMarquee();
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        /// <summary>
        /// Set on each Mold call; the scan and populate steps report byte progress through it.
        /// </summary>
        private IProgressToken progress;
        /// <summary>
        /// Hints and renames taken out of the mailbox at the start of a pass; dismissed on success,
        /// rolled back on failure.
        /// </summary>
        private HintsAndRenames hintsAndRenames;
        /// <summary>
        /// Changes read from the mailbox after the snapshot is taken, merged with the withdrawn
        /// ones so entries reported during the snapshot are still molded.
        /// </summary>
        private HintsAndRenames lateHintsAndRenames;
        /// <summary>
        /// Manifest under construction whose hard links and signatures are not filled yet;
        /// PopulateBlanks consumes it and sets it back to null.
        /// </summary>
        private IManifest futureManifestWithBlanks;
        /// <summary>
        /// Result of PopulateBlanks, which CommitManifest promotes to fullLocalManifest.
        /// </summary>
        private IStreamingManifest futureFullLocalManifest;
        private IHardLinkSteward fullLocalHardLinkSteward;
        private IHardLinkSteward localHardLinkSteward;

        /// <summary>
        /// Manifest of only the hinted paths, summed into the base manifest and then cleared.
        /// </summary>
        private IManifest partialManifest;
        /// <summary>
        /// Manifest read from disk at the start of Mold, or null if the file is absent or
        /// unreadable; null forces a full scan.
        /// </summary>
        private IManifest lastManifest;
        private IStreamingManifest localManifest;
        private IStreamingManifest fullLocalManifest;
        private IFileAccessAuditor fileAccessAuditor;
        private IMacroExpander expander;

        /// <summary>
        /// Filled only when intraPstDedup is on; otherwise keeps whatever value it held before.
        /// </summary>
        public Dictionary<string, List<PstPartInfo>> PathToPstPartInfo { get; private set; }

        public void Mold(IProgressToken progressToken)
        {
            // Checked before any state is touched, so a pending quit stops the pass without
            // withdrawing hints.
            T.Self.GetQuitEvent().CheckQuitEvent();
            expander = T.Self.CreateMacroExpander();
            progress = progressToken;
            // Records an initializing event only when a commit operation is pending.
            LogEventIfCommiting(isResume: false);
            ReadLastManifestInfo();
            // Full scan wins over the other two, so a missing manifest or hard-link map always
            // leads to a full scan even when the light-scan flag is set.
            if (NeedFullScan())
                MoldFull();
            else if (NeedLightScan())
                MoldLight();
            else
                MoldHints();
            // Must follow molding, because the indexed store is built over FullLocalManifest,
            // which the commit has just replaced.
            SetAgentLocalCache();
        }

        public void FreeObjects()
        {
            logger.TraceFormat("Releasing objects");
            localManifest = null;
            localHardLinkSteward = null;
            fullLocalManifest = null;
            fullLocalHardLinkSteward = null;
            fileAccessAuditor = null;
            futureManifestWithBlanks = null;
            partialManifest = null;
            lastManifest = null;
            // The hint sets are freed through their own Free method instead of being set to null
            // like the fields above.
            hintsAndRenames.Free();
            lateHintsAndRenames.Free();
        }

        private void LogEventIfCommiting(bool isResume)
        {
            // Resume uses its own minor code so that a restart after boot can be told apart from a
            // fresh pass in the event log.
            var progressMinorCode = isResume ?
                EventCodes.MinorCode.CLIENT_PROGRESS_RESUME_INITIALIZING :
                EventCodes.MinorCode.CLIENT_PROGRESS_INITIALIZING;

            if (T.Self.GetContainer().NextCommitOperation != null)
            {
                eventLogger.LogOperationProgress(System.Diagnostics.EventLogEntryType.SuccessAudit,
                    progressMinorCode, string.Empty);
            }
        }


        private void SetAgentLocalCache()
        {
            T.Self.GetAgentLocalFilesCacheIndexer().
                InitiateIndexOnCache(CreateVssBasedLocalStore());
        }

        private ILocalStore CreateVssBasedLocalStore()
        {
            // The VSS file system and the index are both built from the same full manifest, so the
            // index matches the entries the store can open.
            var vssFileSystem = T.Self.CreateNoJunctionVssFileSystem(FullLocalManifest);
            return T.Self.CreateIndexedLocalStore(vssFileSystem, FullLocalManifest);
        }

        private bool NeedFullScan()
        {
            // For example, after a first install there is no hard-link map file, so
            // SafeReadHardLinkSteward returns null and a full scan runs.
            return NoHardLinkSteward() || NoLastManifest() || ConfigFullScanOn();
        }

        private bool NeedLightScan()
        {
            // Either the stored flag or the container's mode alone is enough to pick a light scan.
            return ConfigLightScanOn() || container.LightScanMode;
        }

        private bool ConfigFullScanOn()
        {
            // The flag is reset by DisableFullScan only after a full scan commits, so a failed
            // full scan leaves it as it was.
            return configuration.GetBoolValue("FullScan", true);
        }

        private bool ConfigLightScanOn()
        {
            return configuration.GetBoolValue("LightScan", true);
        }

        private bool NoLastManifest()
        {
            return lastManifest == null;
        }

        private bool NoHardLinkSteward()
        {
            return fullLocalHardLinkSteward == null;
        }

        private void MoldFull()
        {
            LogBook.LogMajorInfo("Starting to perform full scan");
            futureManifestWithBlanks = new Ralsalia.Common.Manifest.Manifest();
            fileAccessAuditor = T.Self.CreateFileAccessAuditor();
            fullLocalHardLinkSteward = T.Self.CreateHardLinkSteward();

            T.Self.GetPstLore().Clear();
            // No hint is applied because every volume is scanned, so the hints are withdrawn and
            // dismissed at once instead of being rolled back on error.
            WithdrawHints();
            DismissHints();
            // Taken after the PST data is cleared and the hints are dismissed, so the scan reads a
            // point-in-time copy of the volumes.
            TakeSnapshot();

            ScanVolumes();
            PopulateBlanks();
            CommitManifest();
            // Clears both flags, since a full scan also covers what a light scan would do.
            DisableFullScan();
            DisableLightScan();
            LogBook.LogMajorInfo("Finished performing full scan");
        }

        private void MoldLight()
        {
            LogBook.LogMajorInfo("Starting to perform light scan");
            // Called outside the try, so a failure while withdrawing is not followed by a
            // rollback.
            WithdrawHints();
            try
            {
                futureManifestWithBlanks = new Ralsalia.Common.Manifest.Manifest();
                fileAccessAuditor = T.Self.CreateFileAccessAuditor();
                TakeSnapshot();
                // Read after the snapshot and before the scan, so changes reported while the
                // snapshot was being taken still get merged.
                PeekHints();
                ScanVolumes();
                // Must run before AddHintsToManifest, which clears lastManifest through
                // ClearTemporaryManifests.
                CopyMatchingEntries();
                AddHintsToManifest(futureManifestWithBlanks);
                PopulateBlanks();
                CommitManifest();
                DisableLightScan();
                DismissHints();
            }
            catch
            {
                // Puts the withdrawn hints back so that the next pass sees them again, then
                // rethrows so Mold fails.
                RollbackHints();
                throw;
            }
            LogBook.LogMajorInfo("Finished performing light scan");
        }

        private void ScanVolumes()
        {
            SetSupplementState(DesktopSupplementState.StructureScan);
            ResetProgressToken();

            foreach (var vssVolume in snapshot.Volumes)
            {
                ScanVolume(vssVolume);
            }
        }

        private void SetSupplementState(DesktopSupplementState newState)
        {
            marquee.SetSupplementState(newState);
        }

        private void ResetProgressToken()
        {
            // For example, volumes using 40 GB and 60 GB give TotalBytes of 100 GB while ByteCount
            // starts again at zero.
            var totalBytes = 0UL;
            foreach (var vssVolume in snapshot.Volumes)
            {
                totalBytes += VolumeBytesUsed(vssVolume);
            }
            progress.ByteCount = 0;
            progress.TotalBytes = totalBytes;
        }

        private UInt64 VolumeBytesUsed(VSS_VOLUME volume)
        {
            // Only the drive letter of the volume name is passed on, so the size is measured for
            // the live drive rather than the snapshot device.
            var volumeLetter = string.Format("{0}", PathUtils.PathVolumeLetter(volume.volumeName));
            return (ulong)T.Self.GetDriveUsedBytes(volumeLetter);
        }

        private void CopyMatchingEntries()
        {
            // Fills entries in the new scan from matching entries of the last manifest, so
            // unchanged files need not be processed again.
            T.Self.CompleteMatchingEntries(futureManifestWithBlanks, lastManifest);
        }

        private void DisableFullScan()
        {
            configuration.SetBoolValue("FullScan", false);
        }

        private void DisableLightScan()
        {
            configuration.SetBoolValue("LightScan", false);
        }

        private void PopulateBlanks()
        {
            T.Self.GetFoulSnitch().Clear();
            logger.Info("Starting to PopulateHardLinks");
            // Hard links are resolved through the steward first, because the signature step below
            // reads the steward's processed result.
            futureFullLocalManifest =
                T.Self.PopulateHardLinks(futureManifestWithBlanks, fullLocalHardLinkSteward, progress);
            // Dropped as soon as it has been consumed, so the half-built manifest is not kept
            // alongside the populated one.
            futureManifestWithBlanks = null;
            futureFullLocalManifest = fullLocalHardLinkSteward.ProcessManifest(futureFullLocalManifest);
            logger.Info("Starting to PopulateSignatures");
            futureFullLocalManifest = T.Self.PopulateSignatures(futureFullLocalManifest, fullLocalHardLinkSteward, progress);
            SetSupplementState(DesktopSupplementState.Calculating);
            // Reports the file faults gathered during population; the list was cleared at the
            // start so only this pass is reported.
            T.Self.GetFoulSnitch().SnitchFileFouls();
        }

        private void MoldHints()
        {
            LogBook.LogMajorInfo("Starting to perform partial scan");
            WithdrawHints();
            try
            {
                // The partial pass uses the last manifest as its base and relies on the hard-link
                // map read from disk, which NeedFullScan has already checked is present.
                ProcessHints();
                DismissHints();
            }
            catch
            {
                RollbackHints();
                throw;
            }
            LogBook.LogMajorInfo("Finished performing partial scan");
        }

        private void ProcessHints()
        {
            TakeSnapshot();
            PeekHints();
            AddHintsToManifest(lastManifest);
            PopulateBlanks();
            CommitManifest();
        }

        private void MoldHintManifest(IManifest last, out string[] renameDirectories)
        {
            logger.DebugFormat("Molding {0}/{1} hints/renames and {2}/{3} late hints/renames",
                hintsAndRenames.hints.Count, hintsAndRenames.renames.Count,
                lateHintsAndRenames.hints.Count, lateHintsAndRenames.renames.Count);

            // The sets drop duplicates, so a path reported both early and late, or also forced by
            // configuration, is molded once.
            var hints = new HashSet<string>(hintsAndRenames.hints);
            var renames = new HashSet<string>(hintsAndRenames.renames);
            hints.UnionWith(lateHintsAndRenames.hints);
            renames.UnionWith(lateHintsAndRenames.renames);

            hints.UnionWith(HintsToForce());

            // Stored in a field because AddHintsToManifest sums it with the base manifest and then
            // clears it.
            partialManifest = T.Self.MoldHints(CreateMachineAreaSieve(), last, hints, renames, out renameDirectories);
        }

        private IEnumerable<string> HintsToForce()
        {
            var forceHints = T.Self.GetConfiguration().GetConfigString("forceHints");
            // A missing or empty forceHints setting forces nothing.
            if (string.IsNullOrEmpty(forceHints))
            {
                return new List<string>();
            }

            // For example, "A;B" gives two hints, and each may expand to several paths; an empty
            // segment such as the one in "A;;B" is passed to the expander as is.
            var forceHintsList = forceHints.Split(';');
            return ExpandHints(forceHintsList);
        }

        private IEnumerable<string> ExpandHints(IEnumerable<string> hints)
        {
            var expandedHints = new List<string>();
            foreach (var hint in hints)
            {
                // A single hint can expand to zero or more paths, so results are appended rather
                // than mapped one to one.
                expandedHints.AddRange(expander.Expand(hint));
            }

            return expandedHints;
        }

        private void ReadLastManifestInfo()
        {
            lastManifest = SafeReadManifest(paths.GetPath(SpecialPath.LocalManifestPath));
            // Both files are read on each Mold call, so the decision in NeedFullScan always
            // reflects what the last commit wrote.
            fullLocalHardLinkSteward = SafeReadHardLinkSteward(paths.GetPath(SpecialPath.HardLinkStewardPath));
        }

        private IHardLinkSteward SafeReadHardLinkSteward(string path)
        {
            // A missing file is expected on a first run and returns null without a warning.
            if (!win32FileSystem.FileExists(path))
            {
                logger.DebugFormat("Hardlink map file doesn't exist {0}", path);
                return null;
            }
            try
            {
                return T.Self.ReadHardLinkSteward(path);
            }
            catch (Exception e)
            {
                // A corrupt map is logged as a warning and treated as absent, which leads to a
                // full scan rather than to a failure.
                logger.WarnFormat("Failed to read hardlink map, error: {0}", e);
                return null;
            }
        }

        private IManifest SafeReadManifest(string path)
        {
            if (!win32FileSystem.FileExists(path))
            {
                logger.DebugFormat("Local manifest file doesn't exist {0}", path);
                return null;
            }
            try
            {
                // Any read error is treated as if no manifest existed, so Mold falls back to a
                // full scan.
                return T.Self.ReadManifest(path);
            }
            catch (Exception)
            {
                logger.DebugFormat("Can't read local manifest {0}, assuming last local manifest is null.", path);
                return null;
            }
        }

        private void AddHintsToManifest(IManifest previousManifest)
        {
            string[] renameDirectories;
            MoldHintManifest(previousManifest, out renameDirectories);
            // Entries in the partial manifest are combined with the base manifest; in a light scan
            // the base is the freshly scanned manifest, in a partial pass it is the last manifest.
            futureManifestWithBlanks = T.Self.SumManifest(previousManifest, partialManifest);
            // Both the partial and last manifest are no longer needed once the sum exists, so they
            // are released before remolding.
            ClearTemporaryManifests();
            // Logs only; the directories themselves are remolded in one call below.
            foreach (var dir in renameDirectories)
            {
                logger.TraceFormat("Remolding rename directory {0}", dir);
            }
            var sieve = CreateMachineAreaSieve();
            // Renamed directories are molded again under their new paths with a fresh machine-area
            // sieve.
            futureManifestWithBlanks = T.Self.RemoldDirectories(sieve, futureManifestWithBlanks, renameDirectories);
        }

        private ISievePredicate CreateUploadSievePredicate()
        {
            return T.Self.CreateSievePredicate(expander, MachineSieveType.Upload, GetPolicy());
        }

        private ISieve CreateMachineAreaSieve()
        {
            return T.Self.CreateMachineAreaSieve(GetPolicy(), expander, MachineSieveType.LocalScan);
        }

        private void WithdrawHints()
        {
            hintsAndRenames = modificationsMailbox.WithdrawMail();
        }

        private void PeekHints()
        {
            lateHintsAndRenames = modificationsMailbox.PeekMail();
        }

        private void TakeSnapshot()
        {
            // The signature cache for the VSS file system is reset before the new snapshot, so no
            // signatures cached from the previous snapshot are reused.
            var cache = T.Self.GetAgent().GetSignatureCache();
            cache.ResetCache(Constants.VssFileSystemId);
            snapshot.Take();
        }

        public DesktopPolicy GetPolicy()
        {
            return container.Policy;
        }

        public void MoldForResume()
        {
            // When both local components are still in memory there is nothing to reload.
            if (!AfterBoot())
                return;
            LoadComponentsFromDisk();
        }

        private bool AfterBoot()
        {
            // True when either local component is null, which is the case after a restart or after
            // FreeObjects.
            return localManifest == null || localHardLinkSteward == null;
        }

        public IStreamingManifest LocalManifest
        {
            get { return localManifest; }
        }

        public IHardLinkSteward LocalHardLinkSteward
        {
            get { return localHardLinkSteward; }
        }

        public IStreamingManifest FullLocalManifest
        {
            get { return fullLocalManifest; }
        }

        public IHardLinkSteward FullLocalHardLinkSteward
        {
            get { return fullLocalHardLinkSteward; }
        }

        public IFileAccessAuditor FileAccessAuditor
        {
            get { return fileAccessAuditor; }
        }

        private void DismissHints()
        {
            modificationsMailbox.DismissLastWithdraw();
        }

        private void RollbackHints()
        {
            modificationsMailbox.Rollback();
        }

        public void Abort(bool graceful)
        {
            modificationsMailbox.Abort(graceful);
        }

        public static bool IsReparseDirectory(ManifestNode node)
        {
            // Only directories qualify; a file carrying the reparse-point attribute returns false.
            return node.Type == EntryType.Directory && ((node.Attributes & System.IO.FileAttributes.ReparsePoint) != 0);
        }

        private IStreamingManifest SplitPstsInManifestIfNeeded(IStreamingManifest streamingManifest)
        {
            // With intra-PST dedup off, the manifest is returned unchanged and PathToPstPartInfo
            // is not touched.
            if (!T.Self.GetConfiguration().GetConfigBool("intraPstDedup")) {
                return streamingManifest;
            }

            Dictionary<string, List<PstPartInfo>> pathToPartInfo;
            // The split manifest and the path-to-part map are produced together and stay paired
            // through the property.
            var splittedStreamingManifest = PstSplitter.SplitPsts(streamingManifest, out pathToPartInfo);

            PathToPstPartInfo = pathToPartInfo;
            return splittedStreamingManifest;
        }

        private void PruneReparseAndWriteManifest(IStreamingManifest manifest, string path)
        {
            // Reparse directories are pruned from what is written to disk; the manifest held in
            // memory is passed to the call unchanged.
            T.Self.PruneWithLineage(path, manifest, IsReparseDirectory, false);
        }

        /// <summary>
        /// The scanned manifest becomes the full local manifest and is written, reparse
        /// directories pruned, with its hard-link steward, for the next scan to start from; the
        /// local manifest is the part the upload sieve keeps, mail archives split when enabled.
        /// </summary>
        private void CommitManifest()
        {
            fullLocalManifest = futureFullLocalManifest;
            // The written file is the same one ReadLastManifestInfo and LoadComponentsFromDisk
            // read back later.
            PruneReparseAndWriteManifest(fullLocalManifest, paths.GetPath(SpecialPath.LocalManifestPath));
            T.Self.WriteHardLinkSteward(fullLocalHardLinkSteward, paths.GetPath(SpecialPath.HardLinkStewardPath));
            // Uses futureFullLocalManifest, which still refers to the manifest just promoted
            // above.
            CommitLocalPstSignatures();
            // Must follow the promotion above, since the local manifest is derived from
            // fullLocalManifest.
            SetLocalComponents();
            SetLastScanTicks();
        }

        /// <summary>
        /// After a restart the components are read back from what the last commit wrote.
        /// </summary>
        private void LoadComponentsFromDisk()
        {
            LogEventIfCommiting(isResume: true);
            // A new expander is needed because the upload sieve built in SetLocalComponents uses
            // it, and Mold may not have run since the restart.
            expander = T.Self.CreateMacroExpander();
            // Unlike Mold, these reads are not guarded, so a missing or unreadable file makes the
            // resume throw.
            fullLocalManifest = T.Self.ReadManifest(paths.GetPath(SpecialPath.LocalManifestPath));
            fullLocalHardLinkSteward = T.Self.ReadHardLinkSteward(paths.GetPath(SpecialPath.HardLinkStewardPath));
            SetLocalComponents();
        }

        private void SetLocalComponents()
        {
            // Files outside the upload sieve are pruned first; the PST split then works only on
            // what is left to upload.
            localManifest = SplitPstsInManifestIfNeeded(
                T.Self.PruneFromManifestStreaming(fullLocalManifest, CreateUploadSievePredicate().IsFileNotInSieve));
            // Both local and full forms share one hard-link steward.
            localHardLinkSteward = fullLocalHardLinkSteward;
        }

        private void SetLastScanTicks()
        {
            marquee.LastScanTicks = T.Self.UtcNow().Ticks;
        }

        private void CommitLocalPstSignatures() {
            var pstLore = T.Self.GetPstLore();
            pstLore.EvictAndSerialize(futureFullLocalManifest);
        }

        private void ClearTemporaryManifests()
        {
            logger.Info("ClearTemporaryManifests");
            partialManifest = null;
            lastManifest = null;
        }

        private void ScanVolume(VSS_VOLUME vssVolume)
        {
            // For example, a volume name starting with "C" gives the letter 'C', the logical path
            // "C:" and a volume entry keyed "C".
            var volumeLetter = vssVolume.volumeName[0];
            var logical = volumeLetter + ":";
            var volEntry = futureManifestWithBlanks.AddVolume(volumeLetter.ToString());
            // The volume entry gets the empty signature since it has no content of its own to
            // sign.
            volEntry.MetaSignature = Ralsalia.Common.Signatures.Signature.EmptySignature;
            MoldDirectory(logical, volEntry, futureManifestWithBlanks);
        }

        private void MoldDirectory(string path, EntryContainer entry, IManifest manifest)
        {
            // A new machine-area sieve is created for each volume walk.
            var sievePredicate = CreateMachineAreaSieve();
            T.Self.MoldDirectory(sievePredicate, manifest, path, entry, fileAccessAuditor, progress);
        }
    }
}
