/*
 * Carries the COM+ database from a new image over to the machine across a reboot. Before a commit,
 * OnPreCommit compares the highest CLB file entry in the new image manifest with the one in the
 * old machine manifest. If their data signatures differ, it copies the image's file to a temporary
 * path and has the pivot drafter move it onto the "next" path after boot. At startup, OnStartup
 * looks for that next file, restores the COM+ database from it and then deletes it. Both hooks
 * catch every exception and log it as a warning rather than letting it escape.
 */
#region

using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Environment = System.Environment;

#endregion

namespace Ralsalia.Desktop.Shims
{
    public class ComPlusShim : IOnPreCommit, IOnStartup
    {
        #region Constructors

        public ComPlusShim()
        {
        }
        #endregion

        #region Members

        /// <summary>
        /// Field initializers run before the empty constructor body, so each instance resolves the
        /// file system, both database paths and the scout through T.Self as soon as it is created.
        /// </summary>
        private Desktop.Common.IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private string nextComPlusDatabasePath = NextComPlusDatabasePath();
        private string tempComPlusDatabasePath = TempComPlusDatabasePath();
        private IComPlusScout comPlusScout = T.Self.CreateComPlusScout();

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (ComPlusShim));

        #endregion

        #region IShim Members

        public void OnPreCommit(CommitParameters commitParameters)
        {
            try
            {
                logger.DebugFormat("ComPlusShim.OnPreCommit {0}", commitParameters.Operation);
                // These operations return before any manifest is read, so no restore is scheduled
                // for them.
                if (commitParameters.Operation == CommitOperation.SetDriverLibrary ||
                    commitParameters.Operation == CommitOperation.RestoreUserData)
                {
                    // No need to collect data after default initialization
                    return;
                }
                if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage == null)
                {
                    // No need to collect data if fast initializing
                    return;
                }
                FixComPlusDatabase(commitParameters.ManifestCatalog, commitParameters.FuturePathTranslator,
                                   commitParameters.PivotDrafter);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("OnPreCommit failed: {0}", ex.Message);
            }
        }

        public void OnStartup(IStartupReport report)
        {
            try
            {
                // RestoreComPlusDb must run before any com+ function is called!
                RestoreComPlusDb();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("OnStartup failed: {0}", ex.Message);
            }
        }

        #endregion

        #region Com+ Scripts

        private void RestoreComPlusDb()
        {
            // The next file exists only when an earlier pre-commit scheduled a restore, so its
            // absence means there is nothing to do.
            if (!win32FileSystem.FileExists(nextComPlusDatabasePath))
            {
                logger.DebugFormat("No next COM+ file ({0})", nextComPlusDatabasePath);
                return;
            }
            // restore com+ db
            SafeRestoreComPlusDb();
        }

        private void SafeRestoreComPlusDb()
        {
            // restore com+ db
            try
            {
                logger.Debug("Starting Restoring COM+ Database");
                // The file is deleted only after the restore call returns. If the restore throws,
                // the file stays in place and the next startup tries again.
                T.Self.RestoreComPlusDb(nextComPlusDatabasePath);
                win32FileSystem.DeleteFile(nextComPlusDatabasePath);
                logger.Debug("Finished Restoring COM+ Database");
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failure while restoring COM+, {0}", e);
            }
        }

        private static string NextComPlusDatabasePath()
        {
            // The first character of the system folder path is taken as the drive letter. For
            // example, C:\Windows\System32 gives 'C', which yields C:\Ralsalia Volume
            // Information\ComPlusDatabase.bin.
            char systemDrive = T.Self.GetFolderPath(Environment.SpecialFolder.System)[0];
            string directoryName = systemDrive + @":\Ralsalia Volume Information";
            return PathUtils.FullPath(directoryName, "ComPlusDatabase.bin");
        }

        private static string TempComPlusDatabasePath()
        {
            // Same directory as the next path, differing only in the .tmp file name, so both files
            // sit on the system drive.
            char systemDrive = T.Self.GetFolderPath(Environment.SpecialFolder.System)[0];
            string directoryName = systemDrive + @":\Ralsalia Volume Information";
            return PathUtils.FullPath(directoryName, "ComPlusDatabase.tmp");
        }

        #endregion

        #region Fix Scripts

        public void FixComPlusDatabase(IManifestCatalog manifestCatalog, IPathTranslator futurePathTranslator,
                                       IPivotDrafter pivotDrafter)
        {
            var imageComPlusDatabase =
                (FileEntry) comPlusScout.FindHighestClbNode(manifestCatalog.ImageIngredients.NewImage.Manifest);
            if (imageComPlusDatabase == null)
            {
                logger.Debug("FixComPlusDatabase: No CLB in Base Image");
                return;
            }
            var cvdComPlusDatabase = (FileEntry) comPlusScout.FindHighestClbNode(manifestCatalog.OldMachineManifest);
            if (cvdComPlusDatabase == null)
            {
                logger.Debug("FixComPlusDatabase: No CLB in CVD");
                return;
            }
            // Equal signatures mean the old machine's database already matches the image's, so
            // nothing is copied or scheduled.
            if (cvdComPlusDatabase.DataSignature == imageComPlusDatabase.DataSignature)
            {
                logger.Debug("FixComPlusDatabase: COM+ Signatures are same in cvd and image. Skipping restore");
                return;
            }
            logger.DebugFormat("FixComPlusDatabase: Scheduling COM+ Database Restore (Image Path: {0})",
                               imageComPlusDatabase.Path);
            // The translated form of the image entry's path, not the raw manifest path, is used as
            // the copy source.
            string systemdir = futurePathTranslator.TranslatePath(imageComPlusDatabase.Path);
            // The file is first copied to the temporary name and only moved onto the next name
            // after boot, so RestoreComPlusDb at startup finds it under the name it checks for.
            CopyFile(systemdir, tempComPlusDatabasePath);
            pivotDrafter.MoveFileAfterBoot(tempComPlusDatabasePath, nextComPlusDatabasePath);
        }

        private void CopyFile(string source, string target)
        {
            logger.DebugFormat("CopyFile({0},{1})", source, target);
            win32FileSystem.CopyFile(source, target, false);
        }

        #endregion
    }
}
