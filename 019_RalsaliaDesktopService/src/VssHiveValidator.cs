/*
 * On Windows 8 or later, checks that each base-image registry hive can be read from the current
 * VSS snapshot. It copies every hive through the snapshot's path translation into an ephemeral
 * directory, then creates a loaded hive for each copy and disposes it at once. The directory is
 * deleted and recreated on every run, and all copies finish before any load starts. On any failure
 * other than a quit event, the VSS snapshot is validated and the error is rethrown, wrapped in a
 * DesktopServiceException when it is a Win32Exception with one specific error code.
 */
using System;
using System.ComponentModel;
using Ralsalia.Desktop.Common;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using PathUtils = Ralsalia.Common.PathUtils;

namespace Ralsalia.Desktop.Service
{
    public class VssHiveValidator
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(VssHiveValidator));
        /// <summary>
        /// Read once in the constructor, so repeated runs on the same instance process the same
        /// hive list.
        /// </summary>
        private string[] localHives;
        private IWin32FileSystem win32FileSystem;
        private IVssFileSystem vssFileSystem;
        private string ephemeralHiveDirPath;
        /// <summary>
        /// Updated per hive during both the copy and load loops, so the failure log names the hive
        /// that was being handled.
        /// </summary>
        private string currentHiveName;

        public VssHiveValidator()
        {
            this.localHives = T.Self.CreateBeeKeeper().GetLocalBaseImageHivePaths();
            this.win32FileSystem = T.Self.GetWin32FileSystem();
            this.vssFileSystem = T.Self.CreateVssFileSystem();
            this.ephemeralHiveDirPath = T.Self.GetPathLore().GetPath(SpecialPath.EphemeralHivesPath);
        }

        public void ValidateVssHives()
        {
            // Earlier Windows versions skip the check entirely.
            if (!Win8OrLater())
            {
                return;
            }

            logger.DebugFormat("ValidateVssHives Validating VSS registry hives");

            RecreateUploadHivesDir();
            CopyAndLoadHives();
        }

        private void CopyAndLoadHives()
        {
            try
            {
                CopyHives();
                TryLoadHive();
            }
            catch (QuitEventException)
            {
                logger.TraceFormat("ValidateVssHives failed for {0} hive due to quit event", this.currentHiveName);
                // A quit event is rethrown unchanged, without validating the snapshot.
                throw;
            }
            catch (Exception e)
            {
                logger.WarnFormat("ValidateVssHives failed for {0} hive (error: {1}), validating VSS", this.currentHiveName, e.Message);

                // Runs before the rethrow. If Validate itself throws, that exception propagates in
                // place of the original one.
                T.Self.GetVssSnapshot().Validate(null);

                Win32Exception win32Exception = e as Win32Exception;
                // Only this one Win32 error code becomes HIVE_SWEEP_FAILED_TO_LOAD_HIVES. Every
                // other exception, including other Win32 codes, is rethrown as it was.
                if (win32Exception != null && win32Exception.ErrorCode == -2147467259)
                {
                    throw new DesktopServiceException(EventCodes.MajorCode.DESKTOP_SERVICE_GENERAL_ERROR, EventCodes.MinorCode.HIVE_SWEEP_FAILED_TO_LOAD_HIVES,
                        string.Format("Win32Exception ({0}): {1}", win32Exception.ErrorCode, win32Exception.Message), e);
                }
                
                throw;
            }
        }

        private static bool Win8OrLater()
        {
            return OsVersionUtils.IsWin8OrLaterAnyBitness(T.Self.GetOsVersion());
        }

        private void CopyHives()
        {
            foreach (string localHive in this.localHives)
            {
                // Set before the copy, so a copy failure is logged against this hive.
                this.currentHiveName = PathUtils.FileName(localHive);  
                string vssHivePath = this.vssFileSystem.TranslatePath(localHive);
                string dstHive = PathUtils.FullPath(this.ephemeralHiveDirPath, this.currentHiveName);
                logger.DebugFormat("Copying hive: {0} -> {1}", vssHivePath, dstHive);
                this.win32FileSystem.CopyFile(vssHivePath, dstHive, true);
            }
        }
      
        private void TryLoadHive()
        {
            foreach (string localHive in this.localHives)
            {
                this.currentHiveName = PathUtils.FileName(localHive);
                string dstHive = PathUtils.FullPath(this.ephemeralHiveDirPath, this.currentHiveName);
                string dstHiveName = "MirageEphemeralHive" + this.currentHiveName;

                using (ILoadedHive hive = CreateLoadedHive(dstHiveName, dstHive))
                {
                    // The body is empty: creating and disposing the hive is the whole check, and
                    // an exception from either reaches CopyAndLoadHives.
                    DoNothing();
                }
            }
        }

        private void DoNothing()
        {
        }

        private static ILoadedHive CreateLoadedHive(string hiveName, string vssPath)
        {
            return T.Self.CreateLoadedHive(hiveName, vssPath);
        }

        private void RecreateUploadHivesDir()
        {
            // Deleting first removes copies left by an earlier run before the directory is created
            // again.
            T.Self.RecursiveDirectoryDelete(this.ephemeralHiveDirPath);
            this.win32FileSystem.CreateDirectory(this.ephemeralHiveDirPath);
        }
    }
}
