/*
 * Copies diagnostic data into a compressed current LogBook directory: binary manifests,
 * XML-serialized objects and hard-link stores, plain files and folders, and saved registry hives.
 * Before most writes, the shared LogBookIndex is asked whether an identical image file already
 * exists somewhere in the LogBook, and if so a hard link is made instead of a second copy.
 * CreateLogCapsule turns the current directory into a timestamped capsule, prunes old capsules and
 * rebuilds the index, because indexed paths change with the move. State is static and shared by
 * all callers: the two resolved paths, the single index and the path of the last capsule. Most
 * public methods catch and log exceptions instead of throwing, but
 * UnsafeLogManifestCataLogAndMolder lets them through.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    // LogBook responsibilities:
    // 1) ReconfigureLogging: apply the log4net rolling parameters from the configuration.
    // 2) LogManifest...: log manifests in binary format: FullLocal, NewLocal, Delta, Streaming, DriverLibrary,
    //    UnfilteredDeletion, CVD, base image, layer and prefetch manifests.
    // 3) LogObject...: log objects in xml format.
    // 4) LogFile..., LogFolder...: log Windows files.
    // 5) LogScratchpad: log the contents of the scratchpad, and the local base image hives unless the operation is Reflect.
    //
    // Objects are logged into the current LogBook path. CreateLogCapsule writes an operation summary, moves the
    // current LogBook directory into a timestamped capsule directory and deletes the oldest capsules beyond the
    // configured count.
    // Before manifests are logged, the manifests directory of the current LogBook is deleted.
    //
    public class LogBook
    {
        /// <summary>
        /// Class logger; LogMajorInfo and LogMajorError write here as well as to majorLogger.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LogBook));
        private static readonly ILogger streamingLogger = LogFactory.GetStreamingLogger();
        private static readonly ILogger performanceLogger = LogFactory.GetLogger("PerformanceLog");
        private static readonly ILogger majorLogger = LogFactory.GetLogger("MajorLogger");
        /// <summary>
        /// Wraps the unsafe variant, so any failure, including a null catalog or molder, ends in a
        /// warning and a debug stack trace instead of reaching the caller; manifests written before
        /// the failure stay on disk.
        /// </summary>
        public static void LogManifestMolder(IManifestCatalog catalog, ILocalManifestMolder localMolder, string prefix)
        {
            try
            {
                UnsafeLogManifestCataLogAndMolder(catalog, localMolder, prefix);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log ManifestMolder: {0}", e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));
            }
        }

        /// <summary>
        /// The Manifests subfolder is cleared before the index is rebuilt, so the index is built
        /// from what remains after the deletion, and the rebuilt index lets the writes below
        /// hard-link image manifests that capsules already hold. Null manifests are skipped inside
        /// LogManifest; the first exception stops the remaining writes and propagates.
        /// </summary>
        public static void UnsafeLogManifestCataLogAndMolder(IManifestCatalog catalog, ILocalManifestMolder localMolder, string prefix)
        {
            CreateCurrentLogBookDirectory();
            DeleteCurrentManifestsDirectory();
            logBookIndex.Build();

            LogManifest(localMolder.FullLocalManifest, prefix + "_FullLocal");
            LogManifest(catalog.NewLocalManifest, prefix + "_NewLocal");
            LogManifest(catalog.DeltaManifest, prefix + "_Delta");
            LogManifest(catalog.StreamingManifest, prefix + "_Streaming");
            LogManifest(catalog.DriverLibraryManifest, prefix + "_DriverLibrary");
            LogManifest(catalog.UnfilteredDeletionManifest, prefix + "_UnfilteredDeletion");

            LogRestoreIngredients(catalog, prefix);
            LogBaseImageIngredients(catalog, prefix);
            LogPrefetchImages(catalog, prefix);
        }

        private const string AgentManifestsSuffix = "AgentManifests";
        private const string HivesSubfolder = "Hives";
        private const string ManifestsSubfolder = "Manifests";
        private const string PreShutdownHives = "PreShutdownHives";

        /// <summary>
        /// Both paths are resolved once, when the type is first used; capsules and agent manifests
        /// are placed under logBookPath, all other logging under currentLogBookPath.
        /// </summary>
        private static readonly string logBookPath = T.Self.GetPathLore().GetPath(SpecialPath.LogBookPath);
        private static readonly string currentLogBookPath = T.Self.GetPathLore().GetPath(SpecialPath.CurrentLogBookPath);
        /// <summary>
        /// Set by CreateLogCapsule and cleared by RemoveLastLogCapsule; empty means there is
        /// nothing to remove.
        /// </summary>
        private static string lastLogCapsulePath = string.Empty;
        /// <summary>
        /// Single index shared by every writer; until its first Build it has no map, so every
        /// hard-link lookup returns false.
        /// </summary>
        private static readonly LogBookIndex logBookIndex = new LogBookIndex();

        private static void DeleteCurrentManifestsDirectory()
        {
            try
            {
                // Any failure here is only traced, so manifest logging continues into a folder
                // that may still hold older files.
                string manifests = PathUtils.FullPath(currentLogBookPath, ManifestsSubfolder);
                T.Self.RecursiveDirectoryDelete(manifests);
            }
            catch (Exception e)
            {
                logger.TraceFormat("DeleteCurrentManifestsDirectory failed: {0}", e.Message);
            }
        }

        private static void LogRestoreIngredients(IManifestCatalog catalog, string prefix)
        {
            // Catalogs without restore ingredients simply have no CVD manifest logged.
            if (catalog.RestoreIngredients == null) { return; }

            LogManifest(catalog.RestoreIngredients.Manifest, prefix + "_CVD");
        }

        private static void LogBaseImageIngredients(IManifestCatalog catalog, string prefix)
        {
            if (catalog.ImageIngredients == null) { return; }

            // Each role gets its own suffix (_OldBI, _NewBI, _NewLayer, _OldLayer), while the
            // image identifier added in LogImageIngredients keeps different images of the same
            // role apart.
            LogImageIngredients(catalog.ImageIngredients.PreviousImage, prefix + "_OldBI");
            LogImageIngredients(catalog.ImageIngredients.NewImage, prefix + "_NewBI");
            LogLayers(catalog.ImageIngredients.NewLayers, prefix + "_NewLayer");
            LogLayers(catalog.ImageIngredients.PreviousLayers, prefix + "_OldLayer");
        }

        private static void LogPrefetchImages(IManifestCatalog catalog, string prefix)
        {
            var prefetchImageInfos = catalog.PrefetchImages;
            if (prefetchImageInfos == null) { return; }

            foreach (var imageInfo in prefetchImageInfos)
            {
                // Each prefetch image gets its own prefix from its AsPath text; for example prefix
                // Commit and an AsPath of X give Commit_Prefetch_X, to which LogManifest adds the
                // manifest id and suffix.
                LogManifest(catalog.GetPrefetchManifest(imageInfo), string.Format("{0}_Prefetch_{1}", prefix, imageInfo.AsPath()));
            }
        }

        private static void LogLayers(System.Collections.Generic.IEnumerable<IImageIngredients> allLayers, string prefix)
        {
            // A null layer list is skipped; null entries inside it are skipped by
            // LogImageIngredients.
            if (allLayers == null) { return; }
            foreach (var imageIngredients in allLayers)
            {
                LogImageIngredients(imageIngredients, prefix);
            }
        }

        private static void LogImageIngredients(IImageIngredients imageIngredients, string prefix)
        {
            if (imageIngredients == null) { return; }
            // Ingredients without a manifest log nothing, not even their hard-link map.
            if (imageIngredients.Manifest == null) { return; }

            string directory;
            if (imageIngredients.Identifier == null)
            {
                // Ingredients without an identifier are filed under the fixed name MCleanup, so
                // several of them with the same prefix share that name.
                directory = "MCleanup";
            }
            else
            {
                directory = imageIngredients.Identifier.AsPath();
            }

            // One prefix names both outputs; for example Commit_NewBI_X gives
            // Commit_NewBI_X_<id>_Manifest.bin and Commit_NewBI_X_HardLinkStore.xml, the shapes
            // the LogBookIndex regexes look for when the name contains _Image_.
            var hardLinkMetadataPrefix = string.Format("{0}_{1}", prefix, directory);
            LogManifest(imageIngredients.Manifest, hardLinkMetadataPrefix);
            LogHardLinkMap(imageIngredients.HardLinkMap, hardLinkMetadataPrefix);
        }      

        public static void LogManifestWithTimestamp(IStreamingManifest manifest, string prefix)
        {
            // The timestamp has one-second resolution, so two calls with the same prefix within
            // one second produce the same file name.
            LogManifest(manifest, String.Format("{0}_{1}", prefix, Timestamp()));
        }

        public static void LogManifest(IStreamingManifest manifest, string prefix)
        {
            try
            {
                // The null check sits inside the try, and a null manifest is skipped without any
                // warning.
                if (manifest == null) { return; }

                CreateCurrentLogBookDirectory();
                string manifestDir = CreateLogSubfolder(ManifestsSubfolder);
                string manifestFileName = GetManifestFileName(manifest, prefix);

                string manifestFullPath = PathUtils.FullPath(manifestDir, manifestFileName);
                // If an image file with the same normalized id is already logged elsewhere in the
                // LogBook, the new name becomes a hard link to it and the manifest is not
                // serialized again; otherwise the write below proceeds.
                if (logBookIndex.CreateHardLinkIfIndexed(manifestFullPath))
                {
                    return;
                }
    
                T.Self.WriteStreamingManifest(manifest, manifestFullPath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log Manifest (prefix = {0}): {1}", prefix, e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));
            }
        }

        private static string GetManifestFileName(IStreamingManifest manifest, string prefix)
        {          
            string manifestId = GetHumanReadableManifestUniqueId(manifest);
            return string.Format("{0}_{1}_Manifest.bin", prefix, manifestId);
        }

        private static string GetHumanReadableManifestUniqueId(IStreamingManifest manifest)
        {
            // Uses the first 16 characters of the identifier's string form; for example prefix
            // Commit_Delta yields Commit_Delta_<16 chars>_Manifest.bin, so one manifest logged
            // under one prefix always maps to the same file name.
            return manifest.UniqueIdentifier.ToString().Substring(0, 16);
        }

        /// <summary>
        /// The file name is used exactly as given, so repeated calls with one name target the same
        /// file; the index check lets names such as ..._Image_..._HardLinkStore.xml become hard
        /// links instead of being serialized again.
        /// </summary>
        public static void LogObjectFixedName<V>(string subfolder, V obj, string fileName) // never throws
        {
            try
            {
                if (obj == null) { return; }

                CreateCurrentLogBookDirectory();

                string objectDir = CreateLogSubfolder(subfolder);
                string fullFilePath = PathUtils.FullPath(objectDir, fileName);
                if (logBookIndex.CreateHardLinkIfIndexed(fullFilePath))
                {
                    return;
                }

                T.Self.XmlSerializeObject(obj, fullFilePath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log object: {0}", e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));
                logger.DebugFormat("Inner exception: {0}", e.InnerException);
            }
        }

        public static void LogObject<V>(string subfolder, V obj, string prefix)
        {
            LogObject(subfolder, obj, prefix, null);
        }

        public static void LogObject<V>(string subfolder, V obj, string prefix, string postfix)
        {
            string fileName;
            // An empty postfix is treated like null, giving prefix_timestamp.xml; otherwise the
            // name is prefix_postfix_timestamp.xml.
            if (string.IsNullOrEmpty(postfix))
            {
                fileName = String.Format("{0}_{1}.xml", prefix, Timestamp());
            }
            else
            {
                fileName = String.Format("{0}_{1}_{2}.xml", prefix, postfix, Timestamp());
            }
            LogObjectFixedName(subfolder, obj, fileName);
        }

        /// <summary>
        /// A null or missing source is skipped without a warning; an existing target is not
        /// overwritten, because CopyIfExists passes failIfExists.
        /// </summary>
        public static void LogFile(string subfolder, string path, string name)
        {
            try
            {
                CreateCurrentLogBookDirectory();

                string dir = CreateLogSubfolder(subfolder);
                string fullFilePath = PathUtils.FullPath(dir, name);
                CopyIfExists(path, fullFilePath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log file [{0}]: {1}", path, e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));
            }
        }

        public static void LogScratchpad(CommitOperation operation)
        {
            // Scratchpad files keep their own names (empty prefix) in the Hives subfolder;
            // CopyLocalHive adds .Local so local hive copies with the same names do not clash with
            // them.
            LogFolder(HivesSubfolder, T.Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath), "");
            if (operation != CommitOperation.LiveAppDelivery) { CopyLocalHives(); }
        }

        public static void LogFolder(string subfolder, string path, string prefix)
        {
            try
            {
                CreateCurrentLogBookDirectory();
                string dir = CreateLogSubfolder(subfolder);
                // Each entry is copied on its own through SafeCopyIfExists, so one failed copy
                // does not stop the rest; only a failure of the enumeration itself ends the loop.
                foreach (var fileInfo in T.Self.GetDirectoryEnumerable(path))
                {
                    if ((fileInfo.dwFileAttributes & 2u) == 0u) // Skip hidden entries
                    {
                        string src = PathUtils.FullPath(path, fileInfo.cFileName);
                        // The prefix changes only the destination name, never the source path.
                        string dest = PathUtils.FullPath(dir, prefix + fileInfo.cFileName);
                        SafeCopyIfExists(src, dest);
                    }
                }
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log {0}: {1}", path, e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));
            }
        }

        private static void CopyLocalHives()
        {
            // Not wrapped in a try, so a failure to create the bee keeper or list its hive paths
            // reaches LogScratchpad's caller.
            IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();
            foreach (var basePath in beeKeeper.GetBaseImageHivePaths())
            {
                CopyLocalHive(basePath);
            }
        }

        ///<summary>
        /// Performing local hives dump, only use IPathTranslator 
        /// to stay on the safe side.
        ///</summary>
        private static void CopyLocalHive(string logicalPath)
        {
            // The logical hive path is translated by the snapshot object and the file is read from
            // the translated path, while the destination name comes from the logical path.
            IVssSnapshot useShadowVss = T.Self.GetVssSnapshot();
            string localPath = useShadowVss.TranslatePath(logicalPath);
            string name = PathUtils.FileName(logicalPath);
            string dir = CreateLogSubfolder(HivesSubfolder);
            string dest = PathUtils.FullPath(dir, name + ".Local");
            SafeCopyIfExists(localPath, dest);
        }

        /// <summary>
        /// Used where one failed copy must not abort a loop or its caller; failures become
        /// warnings.
        /// </summary>
        private static void SafeCopyIfExists(string source, string target)
        {
            try
            {
                CopyIfExists(source, target);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to copy file {0} to {1}: {2}", source, target, e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));                
            }
        }

        public static void LogAgentManifest(IStreamingManifest streamingManifest, string prefix)
        {
            try
            {
                if (streamingManifest == null)
                {
                    logger.WarnFormat("LogAgentManifest ({0}) called with a null manifest", prefix);
                    return;
                }
                // Agent manifests go directly under the LogBook root, not the current LogBook, so
                // CreateLogCapsule does not move them; they are limited per prefix instead.
                string agentManifestDir = PathUtils.FullPath(logBookPath, AgentManifestsSuffix);

                CreateCompressedDirectory(agentManifestDir);
                string target = PathUtils.FullPath(agentManifestDir, prefix + "_" + Timestamp() + ".bin");

                T.Self.WriteStreamingManifest(streamingManifest, target);
                // Trimming runs after the write, so the newest file is counted and the limit holds
                // after each call.
                DeleteSuperfluousAgentManifests(agentManifestDir, prefix);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log agent manifest with exception: {0}", e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));                
            }
        }

        private static int ParseMaxCapsuleNumber()
        {
            return T.Self.GetConfiguration().GetConfigInt("maxCapsuleNumber");
        }

        private static int ParseMaxAgentManifestsLogged()
        {
            return T.Self.GetConfiguration().GetConfigInt("maxAgentManifestsLogged");
        }

        /// <summary>
        /// Zero-padded local time with the largest unit first, so an ordinal sort of names sharing
        /// a prefix is chronological; both pruning methods rely on this.
        /// </summary>
        private static string Timestamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        }

        public static void CreateLogCapsule()
        {
            try
            {
                // The summary is written into the current directory before the move, so it ends up
                // inside the capsule.
                LogBookOperationSummary.Create(currentLogBookPath);
                string capsuleDir = PathUtils.FullPath(logBookPath, "Capsule" + Timestamp());
                // If the current directory does not exist, nothing moves, but pruning, the rebuild
                // and the recording of capsuleDir still run.
                MoveCapsule(currentLogBookPath, capsuleDir);
                DeleteSuperfluousLogCapsules();
                // Rebuilt after the move and pruning because indexed paths under the old current
                // location or in deleted capsules are no longer valid; data in a deleted capsule
                // that is hard-linked elsewhere survives through its remaining links.
                logBookIndex.Build();
                lastLogCapsulePath = capsuleDir;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log capsule with exception: {0}", e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));                
            }
        }

        private static void MoveCapsule(string sourceDir, string targetDir)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
            {
                logger.DebugFormat("Current logbook capsule does not exist!");
                return;
            }
            logger.DebugFormat("MoveCapsule moving directory {0} to {1}", sourceDir, targetDir);
            // MoveTo throws if capsuleDir already exists, for example when two capsules are made
            // in the same second; CreateLogCapsule catches it.
            dir.MoveTo(targetDir);
        }

        private static string CreateLogSubfolder(string subfolder)
        {
            string fullDirPath = PathUtils.FullPath(currentLogBookPath, subfolder);
            T.Self.GetWin32FileSystem().CreateDirectory(fullDirPath);
            return fullDirPath;
        }

        private static void CreateCurrentLogBookDirectory()
        {
            CreateCompressedDirectory(currentLogBookPath);
        }

        private static void CreateCompressedDirectory(string path)
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();

            // Create the directory and compress it.
            fileSystem.CreateDirectoryAndSetCompression(path, compress: true);
        }

        private static void DeleteSuperfluousAgentManifests(string agentManifestDir, string prefix)
        {
            int maxAgentManifestsLogged = ParseMaxAgentManifestsLogged();
            var dirInfo = new DirectoryInfo(agentManifestDir);
            // The pattern also matches files of any other prefix that begins with this prefix plus
            // an underscore, and those count toward the same limit.
            var fileInfos = dirInfo.GetFiles(prefix + "_*.bin");

            // Example: a limit of 3 and five matching files; after the sort, i runs 0 and 1,
            // deleting the two oldest files.
            if (fileInfos.Length <= maxAgentManifestsLogged) { return; }

            Array.Sort(fileInfos, (f1, f2) => string.Compare(f1.Name, f2.Name, StringComparison.Ordinal));
            for (int i = 0; i < (fileInfos.Length - maxAgentManifestsLogged); i++)
            {
                logger.DebugFormat("Deleting old manifest: {0}", fileInfos[i]);
                fileInfos[i].Delete();
            }
        }

        private static void DeleteSuperfluousLogCapsules() // a.k.a: check if we have too many files and delete some if needed
        {
            // Example: a limit of 3 and five capsules deletes the two oldest; a limit of 0 deletes
            // every capsule, including the one just created.
            int maxCapsuleNumber = ParseMaxCapsuleNumber();
            var dirInfo = new DirectoryInfo(logBookPath);
            if (!dirInfo.Exists) 
            {
                logger.DebugFormat("No LogBook directory");
                return;                
            }
            var dirInfos = dirInfo.GetDirectories("Capsule*");

            // Only directories whose names start with Capsule are counted, and their timestamp
            // suffix makes ordinal order the creation order.
            if (dirInfos.Length <= maxCapsuleNumber) { return; }

            Array.Sort(dirInfos, (f1, f2) => string.Compare(f1.Name, f2.Name, StringComparison.Ordinal));
            for (int i = 0; i < (dirInfos.Length - maxCapsuleNumber); i++)
            {
                string fileName = PathUtils.FullPath(logBookPath, dirInfos[i].Name);
                logger.DebugFormat("Deleting old capsule: {0}", fileName);
                T.Self.RecursiveDirectoryDelete(fileName);
            }
        }

        private static void CopyIfExists(string source, string target)
        {
            if (source == null) { return; }

            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            if (!fileSystem.FileExists(source)) { return; }

            // Reached only when the source exists, so a missing source never causes a hard link
            // for its target name.
            if (logBookIndex.CreateHardLinkIfIndexed(target))
            {
                return;
            }

            // failIfExists keeps an existing target in place instead of overwriting it.
            fileSystem.CopyFile(source, target, failIfExists: true);
        }

        public static void LogHardLinkStore(HardLinkStore store, string prefix)
        {
            try
            {
                // Stores are written without consulting the index; duplicate _Image_ stores become
                // hard links only when a later LogBookIndex.Build finds them.
                if (store == null) { logger.DebugFormat("LogHardLinkStore: store is null (prefix {0})", prefix); return; }
                CreateCurrentLogBookDirectory();
                string dir = CreateLogSubfolder("HardLinkStores");
                string fullFilePath = PathUtils.FullPath(dir, prefix + "_HardLinkStore.xml");
                T.Self.XmlSerializeObject(store, fullFilePath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log store (prefix {0}): {1}", prefix, e.Message);
                logger.DebugFormat("Stack Trace: {0}", new System.Diagnostics.StackTrace(e));
            }
        }

        public static void LogHardLinkMap(HardLinkVolumeMap map, string prefix)
        {
            if (map == null)
            {
                logger.DebugFormat("LogHardLinkMap: map is null (prefix is null)");
                return;
            }
            // The map is first converted to a store, and that store is what gets serialized.
            LogHardLinkStore(T.Self.HardLinkMapToStore(map), prefix);
        }

        public static void LogStreamingRequest(string format, params object[] args)
        {
            streamingLogger.InfoFormat(format, args);
        }

        public static void LogPerformance(string format, params object[] args)
        {
            performanceLogger.InfoFormat(format, args);
        }

        public static void LogMajorInfo(string format, params object[] args)
        {
            // Major messages go to both loggers; LogOnlyMajorError writes to the major log alone.
            logger.InfoFormat(format, args);
            majorLogger.InfoFormat(format, args);
        }

        public static void LogMajorInfo(string message)
        {
            logger.Info(message);
            majorLogger.Info(message);
        }

        public static void LogMajorError(string format, params object[] args)
        {
            logger.ErrorFormat(format, args);
            majorLogger.ErrorFormat(format, args);
        }

        public static void LogOnlyMajorError(string format, params object[] args)
        {
            majorLogger.ErrorFormat(format, args);
        }

        public static void RemoveLastLogCapsule()
        {
            if (!string.IsNullOrEmpty(lastLogCapsulePath))
            {
                T.Self.RecursiveDirectoryDelete(lastLogCapsulePath);
            }
            // Cleared even when already empty, so a second call does nothing until
            // CreateLogCapsule records another capsule.
            lastLogCapsulePath = String.Empty;
        }

        public static void ReconfigureLogging()
        {
            try
            {
                UnsafeReconfigureLogging();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to reconfigure logging: {0}", e.Message);
            }
        }

        private static void UnsafeReconfigureLogging()
        {
            // Both values are read on every call and applied to the appender named
            // RollingFileAppender; any failure is only warned about by ReconfigureLogging.
            int maxSizeRollBackups = T.Self.GetConfiguration().GetConfigInt("log4NetMaxSizeRollBackups");
            string maximumFileSize = T.Self.GetConfiguration().GetConfigString("log4NetMaximumFileSize");
            logger.TraceFormat("Reconfigure logging, size {0} file count {1}", maximumFileSize, maxSizeRollBackups);
            LogAdapter.SetRollingFileAppenderRollingParams("RollingFileAppender", maximumFileSize, maxSizeRollBackups);           
        }

        public static void LogHivesOnShutdown()
        {
            // Does nothing unless saveHivesOnShutdown is set; the directory creation that follows
            // is outside any try, so its failure reaches the caller.
            if (!T.Self.GetConfiguration().GetConfigBool("saveHivesOnShutdown"))
            {
                return;
            }
            CreateCurrentLogBookDirectory();
            // Each hive is saved in its own try, so a failure on system still lets software be
            // saved.
            SafeLogHive("system");
            SafeLogHive("software");
        }
        private static void SafeLogHive(string hiveName)
        {
            try
            {
                string dir = CreateLogSubfolder(PreShutdownHives);
                string fullFilePath = PathUtils.FullPath(dir, hiveName);
                // Opens the HKEY_LOCAL_MACHINE subkey by name and saves it to a file of the same
                // name in PreShutdownHives; the key is disposed before the success trace.
                using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, hiveName, Win32Defs.RegSAM.AllAccess))
                {
                    key.SaveToFile(fullFilePath);
                }
                logger.TraceFormat("Successfully saved {0} to {1}", hiveName, fullFilePath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to log hive: {0} Error: {1}", hiveName, e.Message);
            }
        }
    }
}
