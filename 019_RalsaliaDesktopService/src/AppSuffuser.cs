/*
 * Walks the delta manifest. For each entry it moves the staged copy to the entry's real path, then
 * posts that path as a modification hint. Entries whose paths match a base image hive path are
 * skipped entirely. Staged locations come from the staging area demultiplexer, and move failures
 * are logged and swallowed so that one failing entry does not stop the walk.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class AppSuffuser
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(AppSuffuser));

        private IManifestCatalog catalog;
        private IPathTranslator pathTranslator;
        private IWin32FileSystem win32FileSystem;
        /// <summary>
        /// Case-insensitive, so hive paths match manifest paths regardless of letter case.
        /// </summary>
        private HashSet<string> baseImageHivePathsSet;

        public static void LiveDeliver()
        {
            new AppSuffuser().Go();
        }

        public AppSuffuser()
        {
            catalog = T.Self.GetManifestCatalog();
            pathTranslator = T.Self.CreateStagingAreaDemux();
            win32FileSystem = T.Self.GetWin32FileSystem();
            BuildBaseImageHivePaths();
        }

        private void BuildBaseImageHivePaths()
        {
            IBeeKeeper beeKeeper = T.Self.CreateBeeKeeper();
            string[] baseImageHivePaths = beeKeeper.GetBaseImageHivePaths();

            baseImageHivePathsSet = new HashSet<string>(
                    baseImageHivePaths, StringComparer.OrdinalIgnoreCase);
        }

        public void Go()
        {
            T.Self.VisitManifest(catalog.DeltaManifest, OnNodeEnter);
        }

        public void OnNodeEnter(ManifestNode manifestNode)
        {
            // Base image hives get neither a move nor a hint.
            if (IsBaseImagehive(manifestNode))
            {
                return;
            }
            SafeMoveFileIntoPlace(manifestNode);
            // The hint is added even when the move failed.
            AddHint(manifestNode.Path);
        }

        private bool IsBaseImagehive(ManifestNode manifestNode)
        {
            return baseImageHivePathsSet.Contains(manifestNode.Path);
        }

        /// <summary>
        /// Every exception is caught. A failed file is logged as a warning, a failed directory only
        /// as a trace message.
        /// </summary>
        private void SafeMoveFileIntoPlace(ManifestNode manifestNode)
        {
            try
            {
                string translated = pathTranslator.TranslatePath(manifestNode.Path);
                logger.TraceFormat(
                    "Moving {0} -> {1}", translated, manifestNode.Path);
                // Moves from the translated staging path to the manifest's own path.
                win32FileSystem.MoveFile(translated, manifestNode.Path);
            }
            catch (Exception ex)
            {
                if (manifestNode.Type == EntryType.File)
                {
                    logger.WarnFormat(
                        "Failed to move file {0}: {1}", manifestNode.Path, ex.Message);
                }
                else
                {
                    logger.TraceFormat(
                        "Failed to move directory {0}: {1}", manifestNode.Path, ex.Message);
                }
            }
        }

        private void AddHint(string path)
        {
            // The single path goes in an array, with a null second argument.
            string[] ignored = null;
            T.Self.GetModificationMailbox().Add(new[] { path }, ignored);
        }
    }
}
