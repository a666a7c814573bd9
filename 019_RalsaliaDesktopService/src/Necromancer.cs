/*
 * Builds an after-boot plan that applies a downloaded delta to the live system. The plan is built
 * by walking the delta manifest and scheduling moves from staging, attribute and short-name
 * copies, deletions and evictions on one shared pivotDrafter. After the walk it schedules registry
 * hive swaps and a rewritten hard-link store. ApplyDelta picks the sequence for each commit
 * operation. A Schedule*Change method then writes state files to temp paths, schedules their moves
 * into place, runs pre-commit hooks and scripts, and commits pivotDrafter. The constructor
 * precomputes the irreplaceable-file list, the base image hive set, the translators and the
 * hard-link actions, and migration swaps those actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using static Ralsalia.Common.Manifest.ManifestOperations;
using Ralsalia.Common.SerializedObjects;
using Ralsalia;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;

namespace Ralsalia.Desktop.Service
{
  /// <summary>
  /// Implementation of INecromancer that operates within the service.
  /// </summary>
  public partial class Necromancer : INecromancer
  {
    /// <summary>
    /// Win32 CreateFile flag value, passed by CreateEmptyFile when it creates a staging
    /// placeholder.
    /// </summary>
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

    private readonly ILogger logger = LogFactory.GetLogger(typeof(Necromancer));
    private readonly IEventLogger eventLogger = T.Self.GetEventLogger();
    private IPathLore paths = T.Self.GetPathLore();
    private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
    /// <summary>
    /// Maps a live path to its staging path; used for directories and for files outside the
    /// highest-wins area.
    /// </summary>
    private IPathTranslator stagingAreaDemux;
    /// <summary>
    /// Collects every after-boot operation scheduled here; FinishOperation and
    /// ScheduleRestoreUserChange call its Commit at the end.
    /// </summary>
    private IPivotDrafter pivotDrafter = T.Self.CreatePivotDrafter();
    private Ralsalia.Common.Manifest.IStreamingManifest streamingManifest;
    private IManifestCatalog catalog;
    private IContainer container;
    private IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
    /// <summary>
    /// Full paths stored in lower case so IsIrreplacableFile can match after lowering its argument;
    /// includes hard links to the base system files.
    /// </summary>
    private List<string> irreplaceableFiles = new List<string>();
    private Desktop.Common.IHardLinkSteward localSteward;
    /// <summary>
    /// Supplies highest-wins staging paths during the walk, and afterwards the files that
    /// ApplyManifest reports for rescan.
    /// </summary>
    private IFileCoronation fileCoronation = T.Self.GetFileCoronation();
    private IMarquee marquee = T.Self.GetMarquee();
    /// <summary>
    /// Case-insensitive set of base image hive paths; file nodes at these paths are skipped in the
    /// walk and replaced from the scratchpad in ApplyRegistry instead.
    /// </summary>
    private HashSet<string> biHives;
    // This is the base image translator used for creating hardlinks for the changeset file
    // The change set is constructed on the client so we need
    // to create a translator for the current base image so that we will have hard links
    // to the existing base image files already on disk.
    private IPathTranslator biTranslator;
    /// <summary>
    /// Starts as a new Manifest and is replaced in ApplyManifest by the local manifest with file
    /// nodes pruned, before any directory encryption lookup reads it.
    /// </summary>
    private Ralsalia.Common.Manifest.IManifest localManifestDirsOnly;
    // this is the certificate bundle map used for restore, we will use this over the one we read
    // from disk (which is stored in "scratch" as if we just downloaded an image)
    private ICertificateStore restoreCertificateBundle;

    /// <summary>
    /// Set at the end of the constructor; it makes the walk decrypt encrypted live directories
    /// first and skip encrypting live directories.
    /// </summary>
    Boolean isVista;

    /// <summary>
    /// Run by ApplyFile for each hard-link slave file node; SetNonMigrationHardLinkActions and
    /// SetMigrationHardLinkActions choose it.
    /// </summary>
    private Action<ManifestNode> hardLinkSlaveAction;
    /// <summary>
    /// Run once by ApplyHardLinks with pivotDrafter and the cloned steward, after every file node
    /// has been handled.
    /// </summary>
    private Action<IPivotDrafter, IHardLinkSteward> hardLinkBondAction;

    /// <summary>
    /// Sets up the manCommander to perform setattribute, delete and move operations.
    /// </summary>
    public Necromancer()
    {
      localManifestDirsOnly = new Ralsalia.Common.Manifest.Manifest();
      catalog = T.Self.GetManifestCatalog();
      container = T.Self.GetContainer();
      localSteward = T.Self.GetLocalManifestMolder().LocalHardLinkSteward;
      SetupIrreplaceableFiles();
      SetupBaseImageHivePaths();
      SetupPathTranslators();
      SetupBiTranslator();
      SetupRestoreCertificateBundle();
      SetNonMigrationHardLinkActions();
      isVista = OsVersionUtils.IsVistaAnyBitness(T.Self.GetOsVersion());
    }

    /// <summary>
    /// Hard-link slaves are left where they are (evicted first when irreplaceable) and the groups
    /// are bonded after boot.
    /// </summary>
    private void SetNonMigrationHardLinkActions()
    {
      // Default mode: a slave is only moved to the eviction area when irreplaceable, and the bond
      // step runs T.Self.BondHardLinks.
      hardLinkSlaveAction = EvictIfIrreplacable;
      hardLinkBondAction = T.Self.BondHardLinks;
    }

    /// <summary>
    /// Migration links each slave to its master in the base image staging area now, since the
    /// change set's files lie there.
    /// </summary>
    private void SetMigrationHardLinkActions()
    {
      // ApplyDeltaForMigration switches to these, and nothing here switches back, so they stay in
      // force for the rest of this instance.
      hardLinkSlaveAction = CreateHardLinkForFile;
      hardLinkBondAction = T.Self.BondHardLinksForMigration;
    }

    /// <summary>
    /// Starts from an empty CertificateBundleMap, so encryption finalizing always gets a non-null
    /// map even without restore ingredients.
    /// </summary>
    private void SetupRestoreCertificateBundle()
    {
      restoreCertificateBundle = new CertificateBundleMap();
      if (catalog != null && catalog.RestoreIngredients != null)
        restoreCertificateBundle = catalog.RestoreIngredients.CertificateBundleMap;
    }

    /// <summary>
    /// Keeps a translator only for a prefetch base image whose identifier equals the change set
    /// image; if several match the last one wins, and if none match biTranslator stays null.
    /// </summary>
    private void SetupBiTranslator()
    {
      var images = T.Self.GetManifestCatalog().PrefetchImages;
      foreach (ImageInfo image in images)
        if (image.ImageType == ImageType.BI && IsChangesetBi(image))
          biTranslator = T.Self.CreateSkeletonPathTranslator(image);
    }

    /// <summary>
    /// Returns false when the catalog has no image ingredients or no change set image; otherwise it
    /// compares identifiers.
    /// </summary>
    private Boolean IsChangesetBi(ImageInfo image)
    {
      if (catalog.ImageIngredients == null || catalog.ImageIngredients.ChangeSetImage == null)
        return false;
      return image.ImageIdentifier == catalog.ImageIngredients.ChangeSetImage.Identifier;
    }

    private void SetupPathTranslators()
    {
      stagingAreaDemux = T.Self.CreateStagingAreaDemux();
    }

    /// <summary>
    /// Builds the hive set with OrdinalIgnoreCase so node paths that differ only in case still
    /// match.
    /// </summary>
    private void SetupBaseImageHivePaths()
    {
      var bee = T.Self.CreateBeeKeeper();
      biHives = new HashSet<string>(bee.GetBaseImageHivePaths(), StringComparer.OrdinalIgnoreCase);
    }

    #region commit operations

    /// <summary>
    /// Values not listed in the switch fall through and do nothing.
    /// </summary>
    public void ApplyDelta(CommitOperation operation, IRegistryPrep registryPrep)
    {
      switch (operation)
      {
        case CommitOperation.Restore:
          ApplyDeltaForRestore(registryPrep);
          break;
        case CommitOperation.RestoreUserData:
          ApplyDeltaForRestoreUserData(registryPrep);
          break;
        case CommitOperation.DownloadImage:
          ApplyDeltaForDownloadImage(registryPrep);
          break;
        case CommitOperation.Migration:
          ApplyDeltaForMigration(registryPrep);
          break;
        case CommitOperation.Rebase:
          ApplyDeltaForRebase(registryPrep);
          break;
      }
    }

    /// <summary>
    /// Schedules the Windows.Old swap between preparing and finalizing, so it lands ahead of the
    /// manifest-driven operations on the drafter.
    /// </summary>
    public void ApplyDeltaForRestoreUserData(IRegistryPrep registryPrep)
    {
      PrepareFinalizingDelta();
      ScheduleMoveToWindowsOld();
      FinalizeDelta(registryPrep);
    }

    /// <summary>
    /// Moves the current image cache aside before finalizing, so the restored system does not keep
    /// the old cache path.
    /// </summary>
    public void ApplyDeltaForRestore(IRegistryPrep registryPrep)
    {
      PrepareFinalizingDelta();
      ScheduleEvictLocalImageCache();
      FinalizeDelta(registryPrep);
    }

    /// <summary>
    /// The hard-link actions must switch before FinalizeDelta runs the walk and bond steps. The
    /// current system is shelved first, and the new image is stored last.
    /// </summary>
    public void ApplyDeltaForMigration(IRegistryPrep registryPrep)
    {
      SetMigrationHardLinkActions();
      PrepareFinalizingDelta();
      ShelveCurrentSystem();
      FinalizeDelta(registryPrep);
      StoreHives();
    }

    public void ApplyDeltaForDownloadImage(IRegistryPrep registryPrep)
    {
      PrepareFinalizingDelta();
      FinalizeDelta(registryPrep);
      StoreHives();
    }

    public void ApplyDeltaForRebase(IRegistryPrep registryPrep)
    {
      PrepareFinalizingDelta();
      FinalizeDelta(registryPrep);
      StoreHives();
    }

    /// <summary>
    /// Order: the manifest walk schedules file and directory work, VSS is validated, registry hives
    /// are queued, and hard-link bonding comes last after all file moves are scheduled.
    /// </summary>
    private void FinalizeDelta(IRegistryPrep registryPrep)
    {
      ApplyManifest();
      ValidateVss();
      ApplyRegistry(registryPrep);
      ApplyHardLinks();
    }

    private void ShelveCurrentSystem()
    {
      T.Self.ShelveCurrentSystem(pivotDrafter, stagingAreaDemux);
    }
    #endregion

    #region apply delta and drafting

    /// <summary>
    /// The local manifest is pruned to directories before the walk, because
    /// DecryptLiveDirectoryForVistaIfNeeded and IsLiveDirEncrypted look up directory entries in it.
    /// </summary>
    private void ApplyManifest()
    {
      InitProgressToken(catalog.DeltaManifest);
      localManifestDirsOnly = T.Self.PruneFromManifest(T.Self.GetLocalManifestMolder().LocalManifest, IsFile);
      T.Self.FixScriptDirectorySecurity(pivotDrafter);
      T.Self.VisitManifest(catalog.DeltaManifest, ManifestNodeEnter, ManifestNodeLeave);
      // Sends the files to rescan in the first array and an empty second array to the modification
      // mailbox.
      T.Self.GetModificationMailbox().Add(fileCoronation.GetFilesToRescan(), new string[0]);
    }

    /// <summary>
    /// Shared start of every ApplyDelta path: it logs the delta manifest, resets the container
    /// failure counter and switches the marquee into the apply-delta finalizing state.
    /// </summary>
    private void PrepareFinalizingDelta()
    {
      streamingManifest = catalog.StreamingManifest;
      T.Self.LogManifest(catalog.DeltaManifest, "ApplyDelta");
      container.ResetFailureCounter();
      marquee.SetSupplementState(DesktopSupplementState.ApplyDelta);
      T.Self.GetMarquee().MarkFinalizing();
    }

    public static bool IsFile(ManifestNode node)
    {
      return node.Type == EntryType.File;
    }

    /// <summary>
    /// TotalBytes holds a node count, not bytes. For example, a delta with 1200 files gives a total
    /// of 1200, and ManifestNodeEnter adds 1 for each node entered, whether file or directory.
    /// </summary>
    private void InitProgressToken(Ralsalia.Common.Manifest.IStreamingManifest deltaManifest)
    {
      IProgressToken pt = T.Self.CreateManualProgressToken();
      pt.TotalBytes = (UInt64) deltaManifest.TotalFileCount;
      pt.ByteCount = 0;
      marquee.SetProgressToken(pt);
    }

    /// <summary>
    /// For each policy volume the existing Windows.Old is first scheduled into the volume's
    /// eviction directory, then the staging copy of the volume root is scheduled to C:\Windows.Old
    /// (for volume C:\), so the destination is empty when the second move runs.
    /// </summary>
    private void ScheduleMoveToWindowsOld()
    {
      EncryptUserProfileDirectoriesAsNeeded();
      ICollection<string> volumes = T.Self.GetContainer().PolicyVolumes;
      foreach (var volume in volumes)
      {
        var wOldPath = PathUtils.FullPath(volume, "Windows.Old");
        var evictedWOldPath = PathUtils.FullPath(paths.EvictionDirForPath(volume), "Windows.Old");
        var skeletonWOldPath = CreateCvdPathTranslator().TranslatePath(volume);
        pivotDrafter.MoveDirAfterBoot(wOldPath, evictedWOldPath);
        pivotDrafter.MoveDirAfterBoot(skeletonWOldPath, wOldPath);
      }
    }

    /// <summary>
    /// Staged directories are encrypted before the Windows.Old moves are scheduled, so they reach
    /// the live volume already encrypted.
    /// </summary>
    private void EncryptUserProfileDirectoriesAsNeeded()
    {
      Ralsalia.Common.Manifest.IStreamingManifest prefetchManifest = T.Self.GetManifestCatalog()
                                                            .GetPrefetchManifest(GetCvdImageInfo());
      T.Self.VisitManifest(prefetchManifest, EncryptDirForRestoreUserData);
    }

    /// <summary>
    /// Only directories the manifest marks as encrypted are handled; the staging copy under the
    /// machine image translator is encrypted and then finalized with the restore certificate map.
    /// </summary>
    public void EncryptDirForRestoreUserData(ManifestNode node)
    {
      if (!EfsUtils.IsEncryptedDirectory(node))
        return;
      String stagingPath = CreateCvdPathTranslator().TranslatePath(node.Path);
      T.Self.GetWin32FileSystem().EncryptFile(stagingPath);
      // If we overwrite the files post-backoff, then we will trash user files        
      T.Self.FinalizeEncryptionStatus(stagingPath, node, restoreCertificateBundle);
    }

    /// <summary>
    /// Builds a Machine-type ImageInfo from the server's MachineVersion with ID fixed at 0; the
    /// prefetch manifest and skeleton translator are keyed by it.
    /// </summary>
    private ImageInfo GetCvdImageInfo()
    {
      var identifier = new ImageIdentifier {ID = 0, Version = container.ServerCvd.MachineVersion};
      return new ImageInfo(identifier, ImageType.Machine);
    }

    private IPathTranslator CreateCvdPathTranslator()
    {
      return T.Self.CreateSkeletonPathTranslator(GetCvdImageInfo());
    }

    /// <summary>
    /// The scratchpad ACLs are set before waiting on registryPrep. After registryPrep finishes,
    /// each base image hive is scheduled to be replaced by the scratchpad file with its name.
    /// </summary>
    private void ApplyRegistry(IRegistryPrep registryPrep)
    {
      marquee.SetSupplementState(DesktopSupplementState.RegistryMerge);
      registryPrep.SetProgressToken(marquee.ProgressToken);
      T.Self.SetScratchPadAcls();
      registryPrep.Wait();
      foreach (var hivePath in biHives)
        pivotDrafter.MoveFileAfterBoot(ScratchPadPath(hivePath), hivePath);
    }

    private static void StoreHives()
    {
      T.Self.StoreNewImage();
    }

    /// <summary>
    /// Keeps only the hive's file name. For example, C:\Windows\System32\config\SOFTWARE maps to
    /// &lt;ScratchpadPath&gt;\SOFTWARE.
    /// </summary>
    private string ScratchPadPath(string hivePath)
    {
      string hiveName = PathUtils.FileName(hivePath);
      return PathUtils.FullPath(paths.GetPath(SpecialPath.ScratchpadPath), hiveName);
    }

    /// <summary>
    /// The new store is written to HardLinkStewardPath plus ".Temp" and scheduled to move over the
    /// real path, so the current store on disk stays as it is until boot.
    /// </summary>
    private void ApplyHardLinks()
    {
      marquee.SetSupplementState(DesktopSupplementState.ApplyHardLinks);
      IHardLinkSteward destinationSteward = CloneLocalSteward();
      var stewardPath = paths.GetPath(SpecialPath.HardLinkStewardPath) + ".Temp";
      // BondHardLinkGroups sets the new hard link stores
      // in the stewards, so we have create the stewards first
      // and then bond them according to the manifest.
      hardLinkBondAction(pivotDrafter, destinationSteward);
      T.Self.WriteHardLinkSteward(destinationSteward, stewardPath);
      ScheduleMoveFile(stewardPath, paths.GetPath(SpecialPath.HardLinkStewardPath));
      T.Self.LogFile("HardLinkStores", stewardPath, "FutureHardLinkStore.xml");
    }

    /// <summary>
    /// Builds a separate steward from localSteward's GetCvdObject result; the bond step then writes
    /// the new hard link stores into that steward.
    /// </summary>
    private IHardLinkSteward CloneLocalSteward()
    {
      return T.Self.CreateHardLinkSteward(localSteward.GetCvdObject());
    }

    /// <summary>
    /// Runs the driver-library scripts matching the pre-commit pattern, with the operation name as
    /// the first argument and the pre-commit event code.
    /// </summary>
    private void RunPreCommitScripts(CommitOperation op)
    {
      T.Self.RunScriptsInDriverLibrary(op.ToString(), 
        "*_mirage_pre_commit.bat", 
        EventCodes.MajorCode.PRE_COMMIT_SCRIPT);
    }
    #endregion

    public void ScheduleMachineChange()
    {
      CommonScheduleRestoreChange();
      CommitChanges(CommitOperation.Restore);
    }

    /// <summary>
    /// Unlike CommitChanges, this path logs no pending-boot event, skips PostShimsOperations and
    /// ValidateVss, and commits the drafter directly.
    /// </summary>
    public void ScheduleRestoreUserChange()
    {
      CommonScheduleRestoreChange();
      marquee.SetSupplementState(DesktopSupplementState.PreCommitShims);
      
      IPathTranslator translator = T.Self.CreateStagingAreaDemux(true);
      T.Self.PreCommitHook(translator, pivotDrafter, CommitOperation.RestoreUserData);
      RunPreCommitScripts(CommitOperation.RestoreUserData);
      pivotDrafter.Commit();
      T.Self.CreateLogCapsule();
    }

    private void ScheduleRemovePstData()
    {
      pivotDrafter.DeleteAfterBoot(paths.GetPath(SpecialPath.PstDataFile));
      pivotDrafter.DeleteAfterBoot(paths.GetPath(SpecialPath.PstDataIndex));
    }

    /// <summary>
    /// Writes the server PVD info as it is, unlike the image paths, which promote pending values
    /// through ServerCvdWithActual.
    /// </summary>
    private void CommonScheduleRestoreChange()
    {
      ChangePvdInfo(container.ServerCvd, paths.GetPath(SpecialPath.TempPvdInfoPath), paths.GetPath(SpecialPath.PvdInfoPath));
      CommonScheduleStateFileChanges();
      ScheduleRemovePstData();
    }

    private void CommonScheduleStateFileChanges()
    {
      // manifest comes earlier in list via ApplyDelta calling ApplyManifest()
      ChangeManifest(catalog.RestoreIngredients.Manifest, 
        paths.GetPath(SpecialPath.TempMachineManifestPath), 
        paths.GetPath(SpecialPath.PvdManifestPath));
      ChangeManifest(catalog.NewLocalManifest, 
        paths.GetPath(SpecialPath.TempLocalManifestPath), 
        paths.GetPath(SpecialPath.LocalManifestPath));
      
      // The streaming manifest, offline files map and certificate bundle are only replaced when
      // the streaming manifest has at least one volume.
      if (!IsEmptyManifest(catalog.StreamingManifest))
      {
        ChangeManifest(catalog.StreamingManifest, 
          paths.GetPath(SpecialPath.TempStreamingManifestPath), 
          paths.GetPath(SpecialPath.StreamingManifestPath));
        ChangeOfflineFilesMap();
        ChangeCertificateBundle(catalog.RestoreIngredients.CertificateBundleMap.Bundle,
          paths.GetPath(SpecialPath.TempCertificateBundlePath),
          paths.GetPath(SpecialPath.CertificateBundlePath));
      }
    }

    /// <summary>
    /// The new image cache is scheduled into place first; then the local manifest, the promoted PVD
    /// info and the pending BI info are staged before the commit.
    /// </summary>
    public void ScheduleImageChange()
    {
      ScheduleMoveNewImageCache();
      // manifest comes earlier in list via ApplyDelta calling ApplyManifest()
      ChangeManifest(catalog.NewLocalManifest,
        paths.GetPath(SpecialPath.TempLocalManifestPath),
        paths.GetPath(SpecialPath.LocalManifestPath));
      ChangePvdInfo(ServerCvdWithActual(), paths.GetPath(SpecialPath.TempPvdInfoPath), paths.GetPath(SpecialPath.PvdInfoPath));
      ChangeBiInfo(container.PendingImagesInfo, paths.GetPath(SpecialPath.TempBiInfoPath), paths.GetPath(SpecialPath.BiInfoPath));
      CommitChanges(CommitOperation.DownloadImage);
    }

    /// <summary>
    /// Copies the pending base image identifier and pending layers into the actual fields on the
    /// cloned PvdInfo, so the written file records the pending image as current.
    /// </summary>
    private PvdInfo ServerCvdWithActual()
    {
      var cvd = container.ServerCvd.Clone();
      cvd.ActualBaseImageIdentifier = cvd.PendingBaseImageIdentifier;
      cvd.ActualLayers = cvd.PendingLayers;
      return cvd;
    }

    /// <summary>
    /// Same state changes as ScheduleImageChange, plus removal of the PST data files before the
    /// commit.
    /// </summary>
    public void ScheduleMigrationChange()
    {
      ScheduleMoveNewImageCache();
      // manifest comes earlier in list via ApplyDelta calling ApplyManifest()
      ChangeManifest(catalog.NewLocalManifest,
        paths.GetPath(SpecialPath.TempLocalManifestPath),
        paths.GetPath(SpecialPath.LocalManifestPath));
      ChangePvdInfo(ServerCvdWithActual(), paths.GetPath(SpecialPath.TempPvdInfoPath), paths.GetPath(SpecialPath.PvdInfoPath));
      ChangeBiInfo(container.PendingImagesInfo, paths.GetPath(SpecialPath.TempBiInfoPath), paths.GetPath(SpecialPath.BiInfoPath));
      ScheduleRemovePstData();
      CommitChanges(CommitOperation.Migration);
    }

    /// <summary>
    /// Also evicts the hive cache and writes the full restore state files. PVD info and BI info are
    /// written afterwards, because CommonScheduleStateFileChanges writes neither of them.
    /// </summary>
    public void ScheduleRebaseChange()
    {
      ScheduleMoveNewImageCache();
      T.Self.EvictV2HiveCache(pivotDrafter); 
      CommonScheduleStateFileChanges();
      ChangePvdInfo(ServerCvdWithActual(), paths.GetPath(SpecialPath.TempPvdInfoPath), paths.GetPath(SpecialPath.PvdInfoPath));
      ChangeBiInfo(container.PendingImagesInfo, paths.GetPath(SpecialPath.TempBiInfoPath), paths.GetPath(SpecialPath.BiInfoPath));
      ScheduleRemovePstData();
      CommitChanges(CommitOperation.Rebase);
    }


    /// <summary>
    /// Each entered node advances the progress count by one; node types other than File and
    /// Directory get no other handling.
    /// </summary>
    public void ManifestNodeEnter(ManifestNode node)
    {
      marquee.ProgressToken.ByteCount += 1;
      switch (node.Type)
      {
        case EntryType.File:
          ApplyDeltaForFile(node);
          break;
        case EntryType.Directory:
          ApplyDeltaForDir(node);
          break;
      }
    }

    /// <summary>
    /// Decryption runs for every directory node, even one that is not an add or update, so pivot
    /// can later move files into encrypted live directories.
    /// </summary>
    private void ApplyDeltaForDir(ManifestNode node)
    {
      DecryptLiveDirectoryForVistaIfNeeded(node);
      // Apply update only, because when entering directory that was added or unchanged we 
      // remove it according to the manifest before applying its changes.
      if (IsUpdateNode(node))
        ApplyDirectory(node);
    }



    /// <summary>
    /// The offline file map is closed before its temp file is scheduled to replace the live map.
    /// </summary>
    private void ChangeOfflineFilesMap()
    {
      T.Self.GetOfflineFileMap().Close();
      pivotDrafter.MoveFileAfterBoot(paths.GetPath(SpecialPath.TempOfflineFileMapPath), paths.GetPath(SpecialPath.OfflineFileMapPath));
    }

    private bool IsUpdateNode(ManifestNode node)
    {
      return ManifestUtils.IsOperationAddOrUpdate(node.Operation);
    }

    /// <summary>
    /// Deleted directories are handled on leave, after their children have been visited and
    /// scheduled.
    /// </summary>
    public void ManifestNodeLeave(ManifestNode node)
    {
      switch (node.Type)
      {
        case EntryType.Directory:
          if (node.Operation == ManifestOperation.Delete)
            DeletePath(node);
          break;
      }
    }

    /// <summary>
    /// The current cache must be scheduled out to the old path before the new cache is scheduled
    /// into that path.
    /// </summary>
    private void ScheduleMoveNewImageCache()
    {
      ScheduleEvictLocalImageCache();
      pivotDrafter.MoveDirAfterBoot(paths.GetPath(SpecialPath.NewImageCachePath),
                                           paths.GetPath(SpecialPath.ImageCachePath));
    }

    /// <summary>
    /// The previous old cache is deleted right away, not after boot, so the old path is free for
    /// the scheduled move; the live cache path is reported in the second mailbox array.
    /// </summary>
    private void ScheduleEvictLocalImageCache()
    {
      T.Self.RecursiveDirectoryDelete(paths.GetPath(SpecialPath.OldImageCachePath));
      pivotDrafter.MoveDirAfterBoot(paths.GetPath(SpecialPath.ImageCachePath),
                                           paths.GetPath(SpecialPath.OldImageCachePath));
      T.Self.GetModificationMailbox()
        .Add(new string[0], new string[] { paths.GetPath(SpecialPath.ImageCachePath) }
        );
    }

    private void SetupIrreplaceableFiles()
    {
      SetupBaseIrreplaceableFiles();
      SetupHardlinksToIrreplaceableFiles();
    }

    private void SetupBaseIrreplaceableFiles()
    {
      var systemPath = SystemFolders.GetSystemDirectory();
      var sysWow64 = SystemFolders.GetSysWow64Directory();
      AddIrreplacableFiles(systemPath, Constants.IrreplaceableSystemFiles);
      AddIrreplacableFiles(sysWow64, Constants.IrreplaceableSystemFilesSysWow64);
    }

    /// <summary>
    /// Each entry is joined to the folder and lowered, for example C:\Windows\System32 and
    /// "Ntdll.dll" become "c:\windows\system32\ntdll.dll".
    /// </summary>
    private void AddIrreplacableFiles(string systemFolder, string[] irreplacableFiles)
    {
      foreach (var file in irreplacableFiles)
      {
        var lowerCaseIrreplacableFile = PathUtils.FullPath(systemFolder, file).ToLowerInvariant();
        irreplaceableFiles.Add(lowerCaseIrreplacableFile);
      }
    }

    /// <summary>
    /// The loop iterates over an array copy because it adds to irreplaceableFiles, and changing a
    /// List inside its own foreach throws InvalidOperationException.
    /// </summary>
    private void SetupHardlinksToIrreplaceableFiles()
    {
      var irreplacableCopy = irreplaceableFiles.ToArray();
      foreach (var irreplacable in irreplacableCopy)
        AddIrreplacableFiles(localSteward.GetHardLinks(irreplacable));
    }

    private void AddIrreplacableFiles(IEnumerable<string> paths)
    {
      foreach (var path in paths)
        irreplaceableFiles.Add(path.ToLowerInvariant());
    }

    /// <summary>
    /// Order: log the pending-boot event, run shims and pre-commit scripts against the staging
    /// demux, evict Windows.Old when provisioning is needed, validate VSS, then commit and capture
    /// logs.
    /// </summary>
    private void CommitChanges(CommitOperation operation)
    {
      eventLogger.LogOperationProgress(EventLogEntryType.SuccessAudit, EventCodes.MinorCode.CLIENT_PROGRESS_PENDING_BOOT, operation.ToString());
      marquee.SetSupplementState(DesktopSupplementState.PreCommitShims);
      IPathTranslator translator = T.Self.CreateStagingAreaDemux(true);
      T.Self.PreCommitHook(translator, pivotDrafter, operation);
      RunPreCommitScripts(operation);
      PostShimsOperations();
      ValidateVss();
      FinishOperation();
    }

    private void PostShimsOperations()
    {
      if (ContainerLore.NeedsProvisioning(container))
        T.Self.EvictWindowsOldAfterBoot(pivotDrafter);
    }

    private void FinishOperation()
    {
      pivotDrafter.Commit();
      T.Self.CreateLogCapsule();
    }

    /// <summary>
    /// The manifest is written to the temp path now and moved over the final path only after boot,
    /// so the live file stays as it is until then.
    /// </summary>
    private void ChangeManifest(Ralsalia.Common.Manifest.IStreamingManifest manifest, string tempPath, string finalPath)
    {
      T.Self.WriteStreamingManifest(manifest, tempPath);
      pivotDrafter.MoveFileAfterBoot(tempPath, finalPath);
    }

    /// <summary>
    /// A manifest counts as empty when it has zero volumes, whatever else it holds.
    /// </summary>
    private bool IsEmptyManifest(Ralsalia.Common.Manifest.IManifest manifest)
    {
      return manifest.Volumes.Count == 0;
    }

    /// <summary>
    /// Besides the temp-write-then-move step, the final path is reported in the first mailbox
    /// array.
    /// </summary>
    private void ChangeBiInfo(BiInfo[] pendingBiInfo, string tempPath, string finalPath)
    {
      T.Self.XmlSerializeObject(pendingBiInfo, tempPath);
      pivotDrafter.MoveFileAfterBoot(tempPath, finalPath);
      T.Self.GetModificationMailbox().Add(new string[] { finalPath }, new string[0]);
    }

    private void ChangePvdInfo(PvdInfo newCvdInfo, string tempPath, string finalPath)
    {
      T.Self.XmlSerializeObject(newCvdInfo, tempPath);
      pivotDrafter.MoveFileAfterBoot(tempPath, finalPath);
    }

    private void ChangeCertificateBundle(CertificateBundle certBundle, string tempPath, string finalPath)
    {
      T.Self.XmlSerializeObject(certBundle, tempPath);
      pivotDrafter.MoveFileAfterBoot(tempPath, finalPath);
    }

    /// <summary>
    /// Base image hives are skipped here because ApplyRegistry replaces them; nodes whose operation
    /// is neither add/update nor delete are ignored.
    /// </summary>
    private void ApplyDeltaForFile(ManifestNode node)
    {
      if (IsBaseImageHive(node))
        return;
      if (ManifestUtils.IsOperationAddOrUpdate(node.Operation))
        ApplyFile(node);
      else if (node.Operation == ManifestOperation.Delete)
        DeletePath(node);
    }

    private bool IsBaseImageHive(ManifestNode node)
    {
      return biHives.Contains(node.Path);
    }

    /// <summary>
    /// Returns null when the highest-wins area decides the local copy stays; only nodes with
    /// content are checked against that area.
    /// </summary>
    private string GetStagingPath(ManifestNode node)
    {
      if (node.Content != ManifestContent.None && fileCoronation.IsInHighestWinsArea(node))
        return fileCoronation.GetHighestStagingPath(node);
      return stagingAreaDemux.TranslatePath(node.Path);
    }

    /// <summary>
    /// An irreplaceable path is moved into the eviction area instead of being deleted after boot.
    /// </summary>
    private void DeletePath(ManifestNode node)
    {
      if (IsIrreplacableFile(node.Path))
        ScheduleMoveToEvictionArea(node.Path);
      else
        pivotDrafter.DeleteAfterBoot(node.Path);
    }

    /// <summary>
    /// An attributes-only node gets a staging directory whose attributes and short name are copied
    /// onto the live directory. Otherwise the whole staging directory is scheduled to move into
    /// place.
    /// </summary>
    private void ApplyDirectory(ManifestNode node)
    {
      string path = node.Path;
      string stagingPath = stagingAreaDemux.TranslatePath(node.Path);
      logger.VerboseFormat("ApplyDirectory {0}", path);
      if (OnlyCopyAttributes(node))
        CopyDirAttributesAndShortNameAfterBoot(node, stagingPath);
      else
      {
        ScheduleMoveDirectory(stagingPath, path, node.Attributes);
        ForceShortNameAfterBootIfNeeded(stagingPath, path, node.ShortName);
      }
      EncryptDirectoryAsNeeded(node);
    }

    /// <summary>
    /// Encryption failures are logged and swallowed, so one directory cannot stop the manifest
    /// walk.
    /// </summary>
    private void EncryptDirectoryAsNeeded(ManifestNode node)
    {
      try
      {
        if (node.Operation == ManifestOperation.Add)
          EncryptStagingDirectoryAsNeeded(node);
        else
          ChangeLiveEncryptionStatusIfNeeded(node);
      }
      catch (Exception e)
      {
        logger.WarnFormat("EncryptDirectoryAsNeeded: failed for node {0}, message: {1}", node, e.Message);
      }
    }

    /// <summary>
    /// Checks the local manifest's entry, not the disk. Decryption happens immediately, not after
    /// boot, and only when the live directory is recorded as encrypted.
    /// </summary>
    private void DecryptLiveDirectoryForVistaIfNeeded(ManifestNode node)
    {
      if (!isVista)
        return;
      var dirEntry = (DirectoryEntry)localManifestDirsOnly.GetNode(node.Path);
      if (dirEntry == null)
        return;
      if (!EfsUtils.IsEncryptedNode(dirEntry))
        return;
      logger.TraceFormat("Decrypting directory to allow pivot to move files into it (Vista): {0}", node.Path);
      win32FileSystem.DecryptFile(node.Path);
    }

    /// <summary>
    /// A directory with no local manifest entry is treated as not encrypted.
    /// </summary>
    private Boolean IsLiveDirEncrypted(ManifestNode node)
    {
      var dirEntry = (DirectoryEntry)localManifestDirsOnly.GetNode(node.Path);
      if (dirEntry == null)
      {
        logger.WarnFormat("IsLiveDirEncrypted: {0} has update operation but no entry in local manifest", node.Path);
        return false;
      }
      return EfsUtils.IsEncryptedNode(dirEntry);
    }

    private void EncryptStagingDirectoryAsNeeded(ManifestNode node)
    {
      if (!EfsUtils.IsEncryptedNode(node))
        return;
      string stagingPath = stagingAreaDemux.TranslatePath(node.Path);
      logger.TraceFormat("Encrypting directory in staging: {0}",stagingPath);
      win32FileSystem.EncryptFile(stagingPath);
      T.Self.FinalizeEncryptionStatus(stagingPath, node, restoreCertificateBundle);
    }

    /// <summary>
    /// The live directory is changed only when its recorded encryption differs from the delta node.
    /// </summary>
    private void ChangeLiveEncryptionStatusIfNeeded(ManifestNode node)
    {
      if (IsLiveDirEncrypted(node) != EfsUtils.IsEncryptedNode(node))
        ChangeLiveEncryptionStatus(node);
    }

    /// <summary>
    /// Encrypting live is skipped on Vista, where the live directory stays unencrypted; decrypting
    /// always proceeds.
    /// </summary>
    private void ChangeLiveEncryptionStatus(ManifestNode node)
    {
      if (EfsUtils.IsEncryptedNode(node))
      {
        if (isVista)
          return;
        logger.TraceFormat("Encrypting directory live: {0}",node.Path);
        win32FileSystem.EncryptFile(node.Path);
        T.Self.FinalizeEncryptionStatus(node.Path, node, restoreCertificateBundle);
        return;
      }
      logger.TraceFormat("Decrypting directory live: {0}",node.Path);
      win32FileSystem.DecryptFile(node.Path);
    }

    /// <summary>
    /// Lowers the path to match the stored lower-case entries; the List lookup is a linear scan.
    /// </summary>
    private bool IsIrreplacableFile(string path)
    {
      return irreplaceableFiles.Contains(path.ToLowerInvariant());
    }

    /// <summary>
    /// The eviction file name is the path's GetHashCode written as decimal text, placed under the
    /// irreplaceable-destinations scratchpad directory.
    /// </summary>
    private void ScheduleMoveToEvictionArea(string path)
    {
      string pathHash = path.GetHashCode().ToString();
      ScheduleMoveIrreplaceableFile(path, PathUtils.FullPath(paths.GetPath(SpecialPath.ScratchPad_IrreplacableDestinations), pathHash));
    }

    /// <summary>
    /// Checks run in order: a null staging path leaves the local copy, then hard-link slaves go to
    /// the configured action, and all remaining files are moved or get their attributes copied.
    /// </summary>
    private void ApplyFile(ManifestNode node)
    {
      var path = node.Path;
      var stagingPath = GetStagingPath(node);
      if (IsHighestWins(stagingPath))
      {
        logger.DebugFormat("ApplyFile {0} - leaving local copy (highest wins)", path);
        return;
      }
      logger.VerboseFormat("ApplyFile {0}", path);
      if (IsHardLinkSlave(path))
        hardLinkSlaveAction(node);
      else
        MoveFileOrCopyAttributes(node, stagingPath, path);
    }

    private bool IsHighestWins(string stagingPath)
    {
      return stagingPath == null;
    }

    private void MoveFileOrCopyAttributes(ManifestNode node, string stagingPath, string finalPath)
    {
      if (OnlyCopyAttributes(node))
        CopyAttributesAndShortNameAfterBoot(node, stagingPath);
      else
        ResilientMoveFileWithShortnames(node, stagingPath, finalPath);
    }

    /// <summary>
    /// The master's staging file is linked to the slave's path under the change set base image
    /// staging area, and the slave is scheduled to move from there. If linking fails, the link is
    /// scheduled after boot between the live master and slave paths.
    /// </summary>
    private void CreateHardLinkForFile(ManifestNode node)
    {
      var hardLinkMaster = catalog.DeltaHardLinkBouncer.GetHardLinkGroupMaster(node.Path);
      var masterStagingPath = stagingAreaDemux.TranslatePath(hardLinkMaster);
      var slaveStagingPath = TranslateSlavePathToBiStagingArea(node.Path);
      try
      {
        logger.VerboseFormat("Making hard link {0} -> {1} and depositing move", masterStagingPath, slaveStagingPath);
        win32FileSystem.MakeHardLink(masterStagingPath, slaveStagingPath);
        MoveFileAfterBoot(node, slaveStagingPath);
        ForceShortNameAfterBootIfNeeded(slaveStagingPath, node.Path, node.ShortName);
      }
      catch (UtilityWrapperException e)
      {
        logger.WarnFormat("BondHardLinkGroup: failed to create hard link ({0}), depositing hard link creation  {1} -> {2}", e.Message, hardLinkMaster,
                          node.Path);
        // fall back to making the hard link after boot
        pivotDrafter.MakeHardLinkAfterBoot(hardLinkMaster, node.Path);
      }
    }

    private string TranslateSlavePathToBiStagingArea(string realPath)
    {
      return biTranslator.TranslatePath(realPath);
    }

    private void EvictIfIrreplacable(ManifestNode node)
    {
      var path = node.Path;
      if (IsIrreplacableFile(path))
        ScheduleMoveToEvictionArea(path);
    }

    /// <summary>
    /// An irreplaceable destination is scheduled through EvictAndMoveFile so the live file is
    /// evicted before the staged file replaces it.
    /// </summary>
    private void ResilientMoveFile(ManifestNode node, string stagingPath, string finalPath)
    {
      if (IsIrreplacableFile(finalPath))
        ScheduleEvictAndMove(stagingPath, finalPath);
      else
        MoveFileAfterBoot(node, stagingPath);
    }

    private bool IsHardLinkSlave(string path)
    {
      return catalog.DeltaHardLinkBouncer.IsHardLinkSlave(path);
    }

    private void ResilientMoveFileWithShortnames(ManifestNode node, string stagingPath, string finalPath)
    {
      ResilientMoveFile(node, stagingPath, finalPath);
      ForceShortNameAfterBootIfNeeded(stagingPath, finalPath, node.ShortName);
    }

    /// <summary>
    /// The short name is set on the staging file now and a rename is scheduled after boot. For
    /// example, staging D:\stage\dir\LongName.txt with LONGNA~1.TXT gives
    /// D:\stage\dir\LONGNA~1.TXT. The schedule still happens if setting it on staging failed.
    /// </summary>
    private void ForceShortNameAfterBootIfNeeded(string stagingPath, string finalPath, string shortName)
    {
      if (string.IsNullOrEmpty(shortName))
        return;
      SafeSetShortName(stagingPath, shortName);
      string shortPath = PathUtils.FullPath(PathUtils.DirName(stagingPath), shortName);
      pivotDrafter.ForceShortNameAfterBoot(finalPath, shortPath);
    }

    /// <summary>
    /// Swallows every exception. A name collision is logged only at trace level, and any other
    /// failure as a warning.
    /// </summary>
    private void SafeSetShortName(string stagingPath, string shortName)
    {
      try
      {
        T.Self.ForceShortName(stagingPath, shortName);
      }
      catch (UtilityWrapperException ex)
      {
        if (ex.LastError == NTStatus.STATUS_OBJECT_NAME_COLLISION)
          logger.TraceFormat("Name collision for setting shortname {0} on {1} (probably hardlink)", shortName, stagingPath);
        else
          logger.WarnFormat("Failed to force short name {0} on path {1}, error: {2}", shortName, stagingPath, ex.Message);
      }
      catch (Exception e)
      {
        logger.WarnFormat("Failed to force short name {0} on path {1}, error: {2}", shortName, stagingPath, e.Message);
      }
    }

    /// <summary>
    /// A placeholder file is created in staging with the node's attributes and times, then those
    /// attributes are scheduled onto the live file, whose content stays as it is.
    /// </summary>
    private void CopyAttributesAndShortNameAfterBoot(ManifestNode node, string stagingPath)
    {
      string path = node.Path;
      CreateEmptyFile(stagingPath);
      SetFileAttributes(node, stagingPath);
      ForceShortNameAfterBootIfNeeded(stagingPath, path, node.ShortName);
      ScheduleCopyFileAttributes(stagingPath, path);
    }

    /// <summary>
    /// Directory counterpart of CopyAttributesAndShortNameAfterBoot: the staging directory's
    /// attributes are cleared for writing and the directory is created before the node's attributes
    /// are applied.
    /// </summary>
    private void CopyDirAttributesAndShortNameAfterBoot(ManifestNode node, string stagingPath)
    {
      string path = node.Path;
      win32FileSystem.ClearAttributesForWrite(stagingPath);
      win32FileSystem.CreateDirectory(stagingPath);
      SetFileAttributes(node, stagingPath);
      ForceShortNameAfterBootIfNeeded(stagingPath, path, node.ShortName);
      ScheduleCopyFileAttributes(stagingPath, path);
    }

    private void SetFileAttributes(ManifestNode node, string path)
    {
      win32FileSystem.SetFileInformation(path, node.Attributes, node.CreateTime, node.ModifyTime);
    }

    private void MoveFileAfterBoot(ManifestNode node, string stagingPath)
    {
      string path = node.Path;
      ScheduleMoveFile(stagingPath, path);
    }

    private bool OnlyCopyAttributes(ManifestNode node)
    {
      return node.Content == ManifestContent.None;
    }

    /// <summary>
    /// A directory carrying the ReparsePoint attribute is scheduled through the reparse-specific
    /// move.
    /// </summary>
    private void ScheduleMoveDirectory(string source, string destination, FileAttributes attributes)
    {
      if ((attributes & FileAttributes.ReparsePoint) != 0)
        pivotDrafter.MoveReparseDirAfterBoot( source, destination );
      else
        pivotDrafter.MoveDirAfterBoot(source, destination);
    }

    private void ScheduleCopyFileAttributes(string source, string destination)
    {
      pivotDrafter.CopyAttributesAfterBoot(source, destination);
    }

    private void ScheduleMoveIrreplaceableFile(string source, string destination)
    {
      pivotDrafter.MoveIrreplaceableFileAfterBoot(source, destination);
    }

    private void ScheduleMoveFile(string source, string destination)
    {
      pivotDrafter.MoveFileAfterBoot(source, destination);
    }

    private void ScheduleEvictAndMove(string source, string destination)
    {
      pivotDrafter.EvictAndMoveFile(source, destination);
    }

    /// <summary>
    /// Attributes are cleared first so an existing read-only placeholder can be overwritten, and
    /// the parent directory is created before the file.
    /// </summary>
    private void CreateEmptyFile(string stagingPath)
    {
      win32FileSystem.ClearAttributesForWrite(stagingPath);
      win32FileSystem.CreateDirectory(PathUtils.DirName(stagingPath));
      win32FileSystem.CreateEmptyFile(stagingPath, FILE_FLAG_BACKUP_SEMANTICS, 0);
    }

    /// <summary>
    /// Validates the VSS snapshot with a null argument; FinalizeDelta and CommitChanges each call
    /// it.
    /// </summary>
    private void ValidateVss()
    {
      vssSnapshot.Validate(null);
    }

  }
}
