/*
 * Prepares a switch in which the current system is preserved as a Windows.Old directory. Most of
 * the work is queued on the IPivotDrafter as moves and deletes to run after boot.
 * ShelveCurrentSystem creates a single-use instance whose Go runs fixed steps. SetupFolders fills
 * the path fields and forbidden-name list that every later step reads. The skeleton directories
 * are created now under the staged Windows.Old, and a temporary directory is deleted now. The
 * moves are then queued, and security is copied from staging onto the in-place system folders. The
 * static constructor resolves the volume, Windows, system, drivers and Program Files paths once
 * per process; instances and EvictWindowsOldAfterBoot share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Stuffs Windows.Old
    /// </summary>
    public class Taxidermist
    {
        private static ILogger logger;
        /// <summary>
        /// Lowercased so case variants collapse in the set; SetMetaDataInPlace copies security onto
        /// each entry.
        /// </summary>
        private static HashSet<string> setMetaDirectories;
        private static string driversDir;
        private static string systemDir;
        private static string windowsDir;
        private static string volume;
        private static string programFilesDir;
        private static string programFilesX86Dir;

        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private readonly IPathLore pathLore = T.Self.GetPathLore();
        private readonly IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
        private readonly IPivotDrafter pivotDrafter;
        /// <summary>
        /// The Windows.Old path translated by stagingPathTranslator. The directories in
        /// directoriesToMove are created under it now and moved into place after boot.
        /// </summary>
        private string windowsOldInDataDir;
        private string windowsOldInWindowsOldDir;
        /// <summary>
        /// Scratch location under DataDir: the existing Windows.Old is moved here after boot, and
        /// later nested inside the new one.
        /// </summary>
        private string windowsOldTempInDataDir;
        private string windowsOldDir;
        private List<string> directoriesToMove;
        private readonly IPathTranslator stagingPathTranslator;
        /// <summary>
        /// Volume-relative names that ShouldMove refuses, compared after being joined to volume.
        /// </summary>
        private string[] forbiddenNames;

        static Taxidermist()
        {
            logger = LogFactory.GetLogger(typeof(Taxidermist));
            BuildSetMetaDirectories();
        }

        private Taxidermist(IPivotDrafter pivotDrafter, IPathTranslator stagingPathTranslator)
        {
            this.pivotDrafter = pivotDrafter;
            this.stagingPathTranslator = stagingPathTranslator;
        }

        private void BuildForbiddenNames()
        {
            // The system-managed files at the volume root, bootstat.dat under the Windows
            // directory's name, and the QaReports path are never moved.
            List<string> result = new List<string>
                                      {
                                          "Ralsalia Volume Information",
                                          "pagefile.sys",
                                          "swapfile.sys",
                                          "hiberfil.sys",
                                          "System Volume Information",
                                          PathUtils.FullPath(PathUtils.FileName(windowsDir), "bootstat.dat"),
                                          PathUtils.PathWithoutVolume(pathLore.GetPath(SpecialPath.QaReports))
                                      };

            // Each directory to move is forbidden as a whole, so
            // ScheduleMoveWindowsOldSubdirectories moves its contents entry by entry instead.
            foreach (string directory in directoriesToMove)
            {
                result.Add(directory);
            }

            forbiddenNames = result.ToArray();
        }

        /// <summary>
        /// Everything derives from the System folder. windowsDir drops the last 9 characters, the
        /// length of "\system32", without checking them; for example "C:\Windows\system32" gives
        /// "C:\Windows". volume is the drive letter plus ':', for example "C:".
        /// </summary>
        private static void BuildSetMetaDirectories()
        {
            systemDir = T.Self.GetFolderPath(Environment.SpecialFolder.System);
            driversDir = PathUtils.FullPath(systemDir, "\\drivers");
            windowsDir = systemDir.Remove(systemDir.Length - "\\system32".Length);
            volume = PathUtils.PathVolumeLetter(systemDir) + ":";
            programFilesDir = PathUtils.FullPath(volume, "Program Files");
            programFilesX86Dir = PathUtils.FullPath(volume, "Program Files (x86)");
            setMetaDirectories = new HashSet<string>
                                     {
                                         driversDir.ToLowerInvariant(), systemDir.ToLowerInvariant(),
                                         windowsDir.ToLowerInvariant(), volume.ToLowerInvariant(), programFilesDir.ToLowerInvariant(),
                                         programFilesX86Dir.ToLowerInvariant()
                                     };
        }

        public static void ShelveCurrentSystem(IPivotDrafter pivotDrafter, IPathTranslator stagingPathTranslator)
        {
            new Taxidermist(pivotDrafter, stagingPathTranslator).Go();
        }

        private void Go()
        {
            // SetupFolders must run first, because every later step reads the fields it sets.
            SetupFolders();
            CreateWindowsOldDirectoriesInDataDir();

            // Empties the temp path now, before moves that reuse it are queued.
            DeleteWindowsOldTemp();
            ScheduleClearLocalManifest();
            ScheduleWindowsOldReplacement();

            ScheduleMoveWindowsOldSubdirectories();
            ScheduleEvictBootStatSoThatWindowsOldIsMovable();

            ScheduleClearHints();

            ScheduleMoveDriverLibrary();

            SetMetaDataInPlace();
        }

        /// <summary>
        /// Passes the future system's machine SID with each directory.
        /// </summary>
        private void SetMetaDataInPlace()
        {
            IMetaDataDisseminator metaDataDisseminator = T.Self.GetMetaDataDisseminator();
            foreach (string dir in setMetaDirectories)
            {
                metaDataDisseminator.CopySecurityFromStagingToInPlace(dir, stagingPathTranslator, T.Self.GetFutureSystem().MachineSid);
            }
        }

        private void ScheduleMoveWindowsOldSubdirectories()
        {
            // The volume root is enumerated first, then each directory to move. A forbidden
            // directory found in its parent is skipped there and has its own entries moved when
            // its turn comes.
            ScheduleMoveFromDirectory(volume);
            foreach (string directory in directoriesToMove)
            {
                ScheduleMoveFromDirectory(AddVolume(directory));
            }
        }

        private string AddVolume(string directory)
        {
            return PathUtils.FullPath(volume, directory);
        }

        /// <summary>
        /// bootstat.dat is a forbidden name, so it is moved into DataDir rather than into
        /// Windows.Old.
        /// </summary>
        private void ScheduleEvictBootStatSoThatWindowsOldIsMovable()
        {
            string bootStatInWindows = PathUtils.FullPath(windowsDir, "bootstat.dat");
            string bootStatInData = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.DataDir), "bootstat.dat");
            pivotDrafter.MoveFileAfterBoot(bootStatInWindows, bootStatInData);
        }

        private void ScheduleMoveDriverLibrary()
        {
            // The source is the driver library path translated through a skeleton image built with
            // an invalid image identifier and type BI; the target is the normal local path.
            ImageInfo skeletonImage = new ImageInfo(Ralsalia.Common.SerializedObjects.ImageIdentifier.InvalidImageIdentifier, ImageType.BI);
            IPathTranslator skeletonImageTranslator = T.Self.CreateSkeletonPathTranslator(skeletonImage);
            string skeletonDriverLibrary = skeletonImageTranslator.TranslatePath(pathLore.GetPath(SpecialPath.LocalDriverLibraryPath));
            pivotDrafter.MoveDirAfterBoot(skeletonDriverLibrary, pathLore.GetPath(SpecialPath.LocalDriverLibraryPath));
        }

        private void ScheduleClearLocalManifest()
        {
            pivotDrafter.DeleteAfterBoot(pathLore.GetPath(SpecialPath.LocalManifestPath));
        }

        /// <summary>
        /// The moves are queued in this order: the existing Windows.Old goes to the temp dir, the
        /// staged Windows.Old takes its place, each staged directory moves under Windows.Old, and
        /// finally the temp dir becomes Windows.Old\Windows.Old, so the previous one is kept
        /// nested.
        /// </summary>
        private void ScheduleWindowsOldReplacement()
        {
            pivotDrafter.MoveDirAfterBoot(windowsOldDir, windowsOldTempInDataDir);
            pivotDrafter.MoveDirAfterBoot(windowsOldInDataDir, windowsOldDir);
            MoveCreatedDirectoriesToWindowsOld();
            pivotDrafter.MoveDirAfterBoot(windowsOldTempInDataDir, windowsOldInWindowsOldDir);

            T.Self.GetModificationMailbox().Add(new string[] {}, new string[] {windowsOldDir});
        }

        private void MoveCreatedDirectoriesToWindowsOld()
        {
            foreach (string directory in directoriesToMove)
            {
                string directoryInOld = PathUtils.FullPath(windowsOldInDataDir, directory);
                string directoryInWindowsOld = PathUtils.FullPath(windowsOldDir, directory);
                pivotDrafter.MoveDirAfterBoot(directoryInOld, directoryInWindowsOld);
            }
        }

        private void CreateWindowsOldDirectoriesInDataDir()
        {
            // Each volume-relative directory is recreated under the staged Windows.Old.
            foreach (string directory in directoriesToMove)
            {
                string path = PathUtils.FullPath(windowsOldInDataDir, directory);
                CreateDirectory(path);
            }
        }

        private void CreateDirectory(string path)
        {
            logger.TraceFormat("Creating directory {0}", path);
            win32FileSystem.CreateDirectory(path);
        }

        private void DeleteWindowsOldTemp()
        {
            logger.TraceFormat("Deleting directory {0}", windowsOldTempInDataDir);
            T.Self.RecursiveDirectoryDelete(windowsOldTempInDataDir);
        }

        private void SetupFolders()
        {
            windowsOldTempInDataDir = PathUtils.FullPath(pathLore.GetPath(SpecialPath.DataDir), "Window.Old.Tmp");
            BuildDirectoriesToMove();

            BuildForbiddenNames();

            // windowsOldDir must be set before TranslatePath is called on it on the next line.
            windowsOldDir = PathUtils.FullPath(volume, "Windows.Old");
            windowsOldInDataDir = stagingPathTranslator.TranslatePath(windowsOldDir);
            windowsOldInWindowsOldDir = PathUtils.FullPath(windowsOldDir, "Windows.Old");
        }

        private void BuildDirectoriesToMove()
        {
            // Volume-relative Windows, System and drivers paths, plus each directory that the
            // programfiles macro expands to.
            directoriesToMove = new List<string>(new string[]
                                    {
                                        PathUtils.PathWithoutVolume(windowsDir),
                                        PathUtils.PathWithoutVolume(systemDir),
                                        PathUtils.PathWithoutVolume(driversDir)
                                    });

            string[] defaultProgramsDirs = T.Self.GetManifestCatalog().CvdMacroExpander.Expand(MacroExpander.ToMacroName("programfiles"));
            foreach (string defaultProgramDir in defaultProgramsDirs)
            {
                directoriesToMove.Add(PathUtils.PathWithoutVolume(defaultProgramDir));
            }
        }

        private void ScheduleMoveFromDirectory(string directory)
        {
            logger.TraceFormat("Scheduling all files and directories in {0}", directory);
            // Entries are listed from the VSS snapshot view of the directory, but the paths
            // scheduled are the live ones; if the snapshot has no such directory, nothing is
            // scheduled.
            string vssPath = vssSnapshot.VssPath(directory);
            if (!win32FileSystem.DirectoryExists(vssPath))
            {
                return;
            }

            foreach (Win32Defs.FileSystemEntryInfo entry in
                 T.Self.GetDirectoryEnumerable(vssPath))
            {
                ScheduleMoveEntry(directory, entry);
            }
        }

        private void ScheduleClearHints()
        {
            pivotDrafter.DeleteAfterBoot(pathLore.GetPath(SpecialPath.HintsPath));
            pivotDrafter.DeleteAfterBoot(pathLore.GetPath(SpecialPath.HintsBackupPath));
        }

        private void ScheduleMoveEntry(string directory, Win32Defs.FileSystemEntryInfo entry)
        {
            string path = PathUtils.FullPath(directory, entry.cFileName);
            // The target keeps the entry's volume-relative path beneath windowsOldDir.
            string newWindowsOldPath = PathUtils.FullPath(windowsOldDir, PathUtils.PathWithoutVolume(path));

            if (!ShouldMove(path))
            {
                return;
            }

            if (IsFile(entry))
            {
                pivotDrafter.MoveFileAfterBoot(path, newWindowsOldPath);
            }
            else
            {
                pivotDrafter.MoveDirAfterBoot(path, newWindowsOldPath);
            }
        }

        private bool ShouldMove(string path)
        {
            // The whole path is compared with ordinal, case-insensitive matching, so a forbidden
            // name excludes only that exact path and not the entries below it.
            foreach (string forbiddenName in forbiddenNames)
            {
                string expandedForbiddenName = PathUtils.FullPath(volume, forbiddenName);
                if (string.Compare(path, expandedForbiddenName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsFile(Win32Defs.FileSystemEntryInfo entry)
        {
            // Any entry without the Directory attribute is scheduled as a file.
            return (entry.dwFileAttributes & (uint)System.IO.FileAttributes.Directory) == 0;
        }

        /// <summary>
        /// Static, and relies on volume from the static constructor. The current Windows.Old is
        /// moved after boot into a DataDir folder named by T.Self.Random().
        /// </summary>
        public static void EvictWindowsOldAfterBoot(IPivotDrafter pivotDrafter)
        {
            string windowsOldOnBoot = PathUtils.FullPath(volume, "Windows.Old");
            string pathLoreDir = T.Self.GetPathLore().GetPath(SpecialPath.DataDir);
            string newPath;
            newPath = PathUtils.FullPath(pathLoreDir, T.Self.Random().ToString());

            logger.DebugFormat("Scheduling eviction of {0} -> {1}", windowsOldOnBoot, newPath);
            pivotDrafter.MoveDirAfterBoot(windowsOldOnBoot, newPath);
        }
    }
}
