/*
 * Asks the archivist for the files and directories deleted from a user's directories in one
 * archive version, trims each list, and reports the result through the time-machine callback. Go
 * never lets an exception escape; it only logs it. A CancelException from the lookup ends the run
 * without a callback, while any other lookup failure still reaches the callback with a client
 * status. Cancel may run on another thread: it nulls the volatile callback, then cancels the
 * progress token and the archivist, so a cancel that lands before the callback is read suppresses
 * the report.
 */
using System;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class Recycler: IRecycler
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(Recycler));

        private string userSid;
        private string[] directories;
        /// <summary>
        /// Volatile because Cancel writes it from another thread; null means the operation was
        /// canceled and no result may be reported.
        /// </summary>
        private volatile ITimeMachineCallback callback;
        private IProgressToken progress;
        private IArchivist archivist;
        private ImageVersion archive;

        public Recycler(string userSid, string[] directories, ITimeMachineCallback callback, IProgressToken progress,
                        IArchivist archivist, ImageVersion archive)
        {
            this.userSid = userSid;
            this.directories = directories;
            this.callback = callback;
            this.progress = progress;
            this.archivist = archivist;
            this.archive = archive;
        }

        public void Go()
        {
            try
            {
                WcfUnsafeGo();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Go caught Exception " + e);
            }
        }

        private void WcfUnsafeGo()
        {
            // Both lists start empty and the status starts as success, so a failed lookup still
            // reports arrays and not nulls, along with the failure status.
            string[] deletedFiles = new string[0];
            string[] deletedDirs = new string[0];
            var status = TimeMachineStatus.CreateSuccessStatus();

            // A false result means the lookup was canceled, and then the callback must not run.
            if (!SafeGetDeletedFile(ref deletedFiles, ref deletedDirs, ref status))
                return;
            SafeCallback(deletedFiles, deletedDirs, status);
        }

        private bool SafeGetDeletedFile(ref string[] deletedFiles, ref string[] deletedDirs,
                                        ref TimeMachineStatus status)
        {
            try
            {
                GetDeletedFiles(ref deletedFiles, ref deletedDirs);
            }
            catch (CancelException)
            {
                logger.Info("Canceled GetDeletedFiles, not calling callback");
                // no retry or callback
                return false;
            }
            catch (Exception e)
            {
                logger.InfoFormat("GetDeletedFiles caught exception {0}", e);
                // The arrays keep whatever was assigned before the throw, which is empty when the
                // archivist call itself failed.
                status = TimeMachineStatus.CreateClientStatus(e);
            }
            return true;
        }

        private void GetDeletedFiles(ref string[] deletedFiles, ref string[] deletedDirs)
        {
            var result = archivist.GetDeletedFiles(userSid, directories, progress, archive);
            logger.InfoFormat("Found deleted {0} files dirs {1}", result.Files.Length, result.Dirs.Length);
            deletedFiles = CapItems(result.Files);
            deletedDirs = CapItems(result.Dirs);
        }

        /// <summary>
        /// Returns the same array when it holds 40000 items or fewer; otherwise returns a copy of
        /// the first 40000. For example, 50000 deleted files yield the first 40000 and drop the
        /// last 10000.
        /// </summary>
        private string[] CapItems(string[] input)
        {
            const int Cap = 40000;
            if (input.Length <= Cap)
                return input;
            var result = new string[Cap];
            Array.Copy(input, result, Cap);
            return result;
        }

        private void SafeCallback(string[] deletedFiles, string[] deletedDirs, TimeMachineStatus status)
        {
            // The field is read only once, so a Cancel between the null check and the call cannot
            // leave a null reference to invoke.
            var localCallback = callback; // so it won't reset if canceled
            if (localCallback == null)
            {
                logger.Debug("Operation has been canceled so callback is not called");
                return;
            }

            localCallback.OnGetDeletedFilesComplete(deletedFiles, deletedDirs, status);
        }

        public void Cancel()
        {
            // Cleared first, so a lookup that finishes while the transfer is being canceled still
            // finds no callback and reports nothing.
            callback = null;
            progress.CancelTransfer(CancelSource.Undefined);
            archivist.Cancel();
        }
    }
}
