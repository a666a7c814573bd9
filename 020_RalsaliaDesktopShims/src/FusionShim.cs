/*
 * Records, as XML snapshots, which global assembly cache assemblies exist at each stage, and marks
 * merged software hives for a later fusion database merge. Before layer recording a full snapshot
 * goes to fusion.xml in the pre-recording folder. After recording, capture-tool mode writes a full
 * snapshot to the post-recording folder; otherwise the result of subtracting the base snapshot
 * from the current list is written under a new GUID name in the fusion database folder. Upload
 * preparation and DownloadImage commits replace that folder's content with a single full snapshot.
 * At pre-commit the volatile NeedFusionMerge value in the merged software hive receives the
 * manifest path of a fusion XML to skip. Startup work is handed to FusionShimStartup.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims {
    public class FusionShim : IOnPreLayerRecording, IOnPostLayerRecording, IOnPrepareUpload, IOnStartup, IOnPreCommit {
        public static readonly ILogger logger = LogFactory.GetLogger(typeof(FusionShim));

        public void OnPreLayerRecording() {
            // The folder is emptied first so stale per-upload XML files cannot get mixed into the
            // new snapshot. The base snapshot goes to the pre-recording folder, not into this folder.
            RecreateFusionDatabaseDir();
            // CalculateAndSerializeDeltaAssemblies reads back this exact file, so the two paths
            // must stay in step.
            var filename = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath), "fusion.xml");
            logger.DebugFormat("Writing fusion database to {0}.", filename);
            T.Self.XmlSerializeObject(T.Self.EnumerateGacAssemblies().ToArray(), filename);
        }

        public void OnPostLayerRecording() {
            // In capture tool mode the full list goes to the post-recording folder; otherwise only the
            // assemblies added since OnPreLayerRecording are written.
            if (IsRunningAsCocatoMode()) {
                SerializePostRecordingAssemblies();
            } else {
                CalculateAndSerializeDeltaAssemblies();
            }
        }

        private static void CalculateAndSerializeDeltaAssemblies() {
            var postRecordingAssemblies = T.Self.EnumerateGacAssemblies();
            var baseAssembliesPath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PreLayerRecordingPath), "fusion.xml");
            // This needs the base snapshot written by OnPreLayerRecording; if it is missing,
            // deserialization is left to fail in the callee.
            var baseAssemblies = T.Self.XmlDeserializeObject<FusionAssemblyInfo[]>(baseAssembliesPath);

            var delta = T.Self.SubtractArrays(postRecordingAssemblies.ToArray(), baseAssemblies);
            var fusionDatabaseDir = FusionDatabaseDir();
            // The folder is not recreated here, so a GUID name keeps this delta from colliding
            // with files already in the folder.
            var filename = PathUtils.FullPath(fusionDatabaseDir, T.Self.CreateGuid().ToString() + ".xml");
            logger.DebugFormat("Writing fusion database to {0}.", filename);
            T.Self.XmlSerializeObject(delta, filename);
        }

        private static void SerializePostRecordingAssemblies() {

            var postRecordingAssemblies = T.Self.EnumerateGacAssemblies();
            var array = postRecordingAssemblies.ToArray();
            var filename = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.PostLayerRecordingPath), "fusion.xml");
            logger.DebugFormat("Writing fusion database to {0}.", filename);
            T.Self.XmlSerializeObject(array, filename);
        }

        public void OnPrepareUpload(bool isReferenceMachine) {
            SafeOnPrepareUpload(isReferenceMachine);
        }

        public void SafeOnPrepareUpload(bool isReferenceMachine) {
            try {
                logger.DebugFormat("Preparing fusion database for upload.");
                WriteFusionDatabase();
                logger.DebugFormat("Fusion database was collected successfully.");
            }
            catch (QuitEventException) {
                logger.Trace("Detected quit event during attempt to write fusion database. Giving up");
            }
            catch (Exception e) {
                logger.WarnFormat("Failed to write fusion database: {0}", e.Message);
            }
        }

        public void OnStartup(IStartupReport startupReport) {
            new FusionShimStartup(startupReport).DoStartup();
        }

        public void OnPreCommit(CommitParameters commitParameters) {
            if (!commitParameters.IsImageOperation()) {
                logger.DebugFormat("Unsupported operation, marking that fusion DB merge is not needed.");
                // An empty string is stored, which distinguishes non-image operations from the
                // "None" stored by GetFusionXmlToIgnore.
                SetNeedFusion(commitParameters.LoadedMergedSoftwareHive, "");
                return;
            }

            // Example: a Migration always takes the app-layer path; a Rebase takes it only when
            // ChangeSetImage is null, and otherwise uses the all-layer path.
            if (IsMigration(commitParameters) || !IsBaseInChangeset(commitParameters)) {
                this.OnPreCommitFusionDbFromAppLayers(commitParameters);
            }
            else {
                this.OnPreCommitFusionDbFromAllLayer(commitParameters);
            }
        }

        private static bool IsMigration(CommitParameters commitParameters) {
            return commitParameters.Operation == CommitOperation.Migration;
        }

        private static bool IsBaseInChangeset(CommitParameters commitParameters) {
            return commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage != null;
        }

        private void OnPreCommitFusionDbFromAppLayers(CommitParameters commitParameters) {
            logger.DebugFormat("Re-creating local fusion database dir.");
            RecreateFusionDatabaseDir();
            var fusionXmlToIgnore = GetFusionXmlToIgnore(commitParameters);
            logger.DebugFormat("Fusion XML to ignore: {0}", fusionXmlToIgnore);
            SetNeedFusion(commitParameters.LoadedMergedSoftwareHive, fusionXmlToIgnore);
        }

        private string GetFusionXmlToIgnore(CommitParameters commitParameters) {
            switch (commitParameters.Operation) {
                case CommitOperation.Rebase:
                    // For a Rebase, the fusion file to skip is looked up in the old machine
                    // manifest, and for a Migration in the new image's manifest.
                    return GetFusionDbPathInManifest(commitParameters.ManifestCatalog.OldMachineManifest);
                case CommitOperation.Migration:
                    return GetFusionDbPathInManifest(commitParameters.ManifestCatalog.ImageIngredients.NewImage.Manifest);
            }
            // Operations other than Rebase and Migration store the literal "None".
            return "None";
        }

        private void OnPreCommitFusionDbFromAllLayer(CommitParameters commitParameters) {
            // A DownloadImage refreshes the local snapshot before the base image keys are copied.
            if (commitParameters.Operation == CommitOperation.DownloadImage) {
                logger.DebugFormat("Collecting local fusion database for BI update.");
                WriteFusionDatabase();
            }
            CopyFusionDatabaseFromBi(commitParameters.LoadedNewBiSoftwareHive, commitParameters.LoadedMergedSoftwareHive);
            // GetFusionDbPathInManifest may return null, which is then stored as the value.
            SetNeedFusion(commitParameters.LoadedMergedSoftwareHive, GetFusionDbPathInManifest(commitParameters.ManifestCatalog.ImageIngredients.NewImage.Manifest));
        }

        private void RecreateFusionDatabaseDir() {
            var fusionDatabaseDir = FusionDatabaseDir();
            // The folder is deleted and then created again, so afterwards it exists and is empty.
            T.Self.RecursiveDirectoryDelete(fusionDatabaseDir);
            T.Self.GetWin32FileSystem().CreateDirectory(fusionDatabaseDir);
        }

        private string GetFusionDbPathInManifest(Ralsalia.Common.Manifest.IStreamingManifest manifest) {
            var fusionDatabaseDir = FusionDatabaseDir();
            // The first manifest entry lying directly inside the fusion folder is taken; nested
            // entries are ignored.
            foreach (var node in manifest) {
                if (PathUtils.IsDirectChild(node.Path, fusionDatabaseDir)) {
                    return node.Path;
                }
            }
            logger.WarnFormat("Couldn't find fusion database path under {0}", fusionDatabaseDir);
            return null;
        }

        private void CopyFusionDatabaseFromBi(string biSoftwarePrefix, string mergedSoftwarePrefix) {
            // Native and Wow6432Node fusion keys, plus both installer assembly keys, are copied so
            // the registry matches the base image's assemblies.
            this.CopyKeyFromBi(biSoftwarePrefix, mergedSoftwarePrefix, @"\Microsoft\Fusion");
            this.CopyKeyFromBi(biSoftwarePrefix, mergedSoftwarePrefix, @"\Wow6432Node\Microsoft\Fusion");
            this.CopyKeyFromBi(biSoftwarePrefix, mergedSoftwarePrefix, @"\Classes\Installer\Assemblies\Global");
            this.CopyKeyFromBi(biSoftwarePrefix, mergedSoftwarePrefix, @"\Classes\Installer\Win32Assemblies\Global");
        }

        private void CopyKeyFromBi(string biSoftwarePrefix, string mergedSoftwarePrefix, string suffix) {
            var targetKey = PathUtils.FullPath(mergedSoftwarePrefix, suffix);
            // The target key is deleted first, so subkeys present only in the merged hive cannot
            // survive the copy; the empty sieve filters nothing out.
            T.Self.NukeRegistryKey(targetKey);
            var sieve = T.Self.CreateEmptyHiveSieve();
            T.Self.MergeRegistry(biSoftwarePrefix, mergedSoftwarePrefix, suffix, sieve);
        }

        public static void SetNeedFusion(string prefix, string fusionDbToIgnore) {
            logger.DebugFormat("SetNeedFusion: {0} {1}", prefix, fusionDbToIgnore);
            // The configuration object is disposed right after the single write.
            using (var configuration = T.Self.CreateVolatileConfiguration(prefix)) {
                configuration.SetStringValue("NeedFusionMerge", fusionDbToIgnore);
            }
        }

        private static string FusionDatabaseDir() {
            return T.Self.GetPathLore().GetPath(SpecialPath.FusionDatabaseDir);
        }

        private void WriteFusionDatabase() {
            // Assemblies are enumerated before the folder is cleared, so a failed enumeration
            // leaves the earlier snapshot in place.
            var assemblies = T.Self.EnumerateGacAssemblies();
            this.RecreateFusionDatabaseDir();
            var filename = PathUtils.FullPath(FusionDatabaseDir(), T.Self.CreateGuid().ToString() + ".xml");
            logger.DebugFormat("Writing fusion database to {0}.", filename);
            T.Self.XmlSerializeObject(assemblies.ToArray(), filename);
        }

        public static bool IsRunningAsCocatoMode() {
            // The capture-tool mode is read from the RunningAsCocatoCaptureTool configuration
            // flag.
            return T.Self.GetConfiguration().GetConfigBool("RunningAsCocatoCaptureTool");
        }
    }
}
