/*
 * Applies driver library changes from the delta manifest to the live system. LiveDeliver visits
 * every delta node and handles only those under the local driver library path. Added or updated
 * entries are moved in from the staging area; deleted entries are evicted. Each touched path is
 * posted as a hint to the modification mailbox. Afterwards the driver library is added to the
 * device path in the SOFTWARE hive and post-commit scripts are run. Any move or eviction that
 * could not happen now is queued on the pivot drafter. That sets ShouldReboot, and the drafter is
 * committed at the end.
 */
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DriverLibrarian
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(DriverLibrarian));

        private string driverLibraryPath;
        private IPathTranslator stagingAreaDemux;
        private IWin32FileSystem win32FileSystem;
        private IPivotDrafter pivotDrafter;

        /// <summary>
        /// Runs a full delivery on a new instance and reports through shouldReboot whether any step
        /// was deferred to after boot.
        /// </summary>
        public static void LiveDeliverDriverLibrary(out bool shouldReboot)
        {
            DriverLibrarian instance = new DriverLibrarian();
            instance.LiveDeliver();
            shouldReboot = instance.ShouldReboot;
        }

        public DriverLibrarian()
        {
            driverLibraryPath = T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath);
            stagingAreaDemux = T.Self.CreateStagingAreaDemux();
            win32FileSystem = T.Self.GetWin32FileSystem();
            // Starts false and is only ever set to true, by a deferred move or eviction.
            ShouldReboot = false;
            pivotDrafter = T.Self.CreatePivotDrafter();
        }

        public void LiveDeliver()
        {
            IManifestCatalog catalog = T.Self.GetManifestCatalog();
            T.Self.VisitManifest(catalog.DeltaManifest, OnNodeEnter);
            // "SOFTWARE" is the registry key prefix, and the XP flag decides whether the Drv
            // folder or its direct children are added to the device path.
            T.Self.AddDriverLibraryToDevicePath("SOFTWARE", catalog.NewLocalManifest, IsXp());
            T.Self.RunScriptsInDriverLibrary(CommitOperation.SetDriverLibrary.ToString(), "*_mirage_post_commit.bat", EventCodes.MajorCode.POST_COMMIT_SCRIPT);

            // The pivot drafter is committed only when at least one operation was queued for after
            // boot.
            if (ShouldReboot)
            {
                pivotDrafter.Commit();
            }
        }

        private bool IsXp()
        {
            return T.Self.GetOsVersion().Version.Major == 5; // XP
        }

        public bool ShouldReboot { get; private set; }

        /// <summary>
        /// Nodes outside the driver library are ignored, as are operations other than Add, Update
        /// and Delete.
        /// </summary>
        public void OnNodeEnter(ManifestNode node)
        {
            if (IsInDriverLibrary(node))
            {
                switch (node.Operation)
                {
                    case ManifestOperation.Add:
                    case ManifestOperation.Update:
                        HandleAddOrUpdate(node);
                        break;
                    case ManifestOperation.Delete:
                        HandleDelete(node);
                        break;
                }
            }
        }

        private void HandleDelete(ManifestNode node)
        {
            // The hint is posted before the existence check, so a path is reported even when
            // nothing is deleted.
            AddHint(node.Path);
            FileAttributes attributes = win32FileSystem.GetFileAttributes(node.Path);
            // 0xFFFFFFFF is INVALID_FILE_ATTRIBUTES, the value returned when the path cannot be
            // queried.
            const FileAttributes invalidFileAttributes = unchecked((FileAttributes)0xFFFFFFFF);

            if (attributes == invalidFileAttributes)
            {
                // file does not exist on disk but in manifest? do nothing.
                return;
            }

            bool shouldRetryAfterReboot;
            // If eviction cannot happen now, it is scheduled on the pivot drafter and a reboot is
            // required.
            T.Self.EvictPath(node.Path, pivotDrafter, out shouldRetryAfterReboot);

            if (shouldRetryAfterReboot)
            {
                ShouldReboot = true;
            }
        }

        private void HandleAddOrUpdate(ManifestNode node)
        {
            AddHint(node.Path);

            // An Update on a directory needs no move, so only its hint is posted.
            if (UpdateDir(node))
            {
                return;
            }

            // The incoming copy is read from the staging area path that corresponds to the node's
            // live path.
            string source = stagingAreaDemux.TranslatePath(node.Path);
            FileAttributes attributes = win32FileSystem.GetFileAttributes(source);

            // Nothing is moved when the staged source cannot be found.
            if (attributes == unchecked((FileAttributes)0xFFFFFFFF))
            {
                return;
            }

            SafeMoveFile(source, node.Path, attributes);
        }

        private bool UpdateDir(ManifestNode node)
        {
            return (node.Operation == ManifestOperation.Update && node.Type == EntryType.Directory);
        }

        /// <summary>
        /// A failed move is not rethrown. It is scheduled through the pivot drafter and marks a
        /// reboot as needed. The source's attributes decide whether the directory or the file form
        /// of the after-boot move is used.
        /// </summary>
        private void SafeMoveFile(string source, string target, FileAttributes attributes)
        {
            try
            {
                win32FileSystem.MoveFile(source, target);
            }
            catch (FileWin32Exception ex)
            {
                logger.WarnFormat("Failed moving {0} to {1} ({2}), scheduling after boot", source, target, ex.Message);
                logger.TraceFormat("Stacktrace: {0}", ex);
                MoveAfterBoot(source, target, pivotDrafter, attributes);
                ShouldReboot = true;
            }
        }

        private static void MoveAfterBoot(string source, string target, IPivotDrafter pivotDrafter, FileAttributes attributes)
        {
            if ((attributes & FileAttributes.Directory) != 0)
            {
                pivotDrafter.MoveDirAfterBoot(source, target);
            }
            else
            {
                pivotDrafter.MoveFileAfterBoot(source, target);
            }
        }   

        private bool IsInDriverLibrary(ManifestNode node)
        {
            return PathUtils.IsChild(node.Path, driverLibraryPath);
        }

        /// <summary>
        /// Posts the path as a single addition with no removals.
        /// </summary>
        private void AddHint(string path)
        {
            string[] additions = {path};
            string[] removals = {};
            T.Self.GetModificationMailbox().Add(additions, removals);
        }
    }
}
