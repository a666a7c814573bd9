using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Tools.Common
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Utility for allowing CVD to enter the suspended state
    /// </summary>
    public static class CvdSuspensionUtil
    {
        /// <summary>
        /// Put CVD and device in fix-mode, so the connection will raise an error,
        /// allowing CVD integrity contents to be fixed. Also, before the function
        /// returns, the active device is suspended (auto-suspend).
        /// </summary>
        /// <param name="mgmtServerAddr">Management server address</param>
        /// <param name="paramCvdId">Target CVD</param>
        /// <returns>True iff successful</returns>
        /// <remarks>
        /// The function leaves the CVD suspended when it is in fix-mode (but it
        /// may not be physically suspended until the auto-suspend completes.
        /// </remarks>
        public static bool PrepareForCvdFixMode(string mgmtServerAddr, long paramCvdId)
        {
            // The connector is disposed on every path, including the early false returns, which
            // shuts down the admin connection.
            using (var adminApiConnector = new IntegrityAdminApiConnector(mgmtServerAddr, paramCvdId))
            {
                string failMessage = adminApiConnector.PrepareForCvdIntegrityFixMode();
                // The message is matched as a substring, so the retry only happens if the server's
                // text contains this exact phrase.
                if (failMessage != null && failMessage.Contains("still has connected device"))
                {
                    // We may have a short period in which the device still has not disconnected
                    // after finishing the backup. In this case, retry after 30 seconds to let the
                    // device to disable connection data source.
                    Console.WriteLine("Waiting for device disconnect...");
                    // Only one retry is made; if the device is still connected after the 30 second
                    // wait, the second failure message is reported as it is.
                    Thread.Sleep(30000);
                    failMessage = adminApiConnector.PrepareForCvdIntegrityFixMode();
                }
                if (failMessage != null)
                {
                    PresentFailMessage(failMessage, paramCvdId);
                    return false;
                }

                // Preparing fix-mode is not enough on its own: the caller expects the active
                // device to be suspended before this returns, so it waits here for up to 5
                // minutes.
                if (!WaitForAutoSuspended(adminApiConnector))
                {
                    PresentFailMessage("timeout waiting for device suspend", paramCvdId);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Close the CVD fix-mode for facing integrity issues (or restore issues).
        /// </summary>
        /// <param name="mgmtServerAddr">Management server address</param>
        /// <param name="paramCvdId">Target CVD</param>
        /// <param name="integrityResult">Input check result</param>
        /// <param name="paramFixForRestore">Whether files issues were detected during restore</param>
        /// <param name="dataSignatures">Data files signatures to set to database</param>
        /// <param name="metaSignatures">Metadata files signatures to set to database</param>
        public static void FinishCvdIntegrityFixMode(string mgmtServerAddr, long paramCvdId, bool integrityResult, bool paramFixForRestore, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            Console.WriteLine();

            using (var adminApiConnector = new IntegrityAdminApiConnector(mgmtServerAddr, paramCvdId))
            {
                if (!integrityResult)
                {
                    if (paramFixForRestore)
                    {
                        Console.WriteLine("CVD {0} is prepared to continue the restore operation", paramCvdId);
                    }
                    else
                    {
                        // reset backup
                        Console.WriteLine("CVD {0} is set to Force Upload to upload missing files to CVD area", paramCvdId);
                        // Force upload is only requested when the check failed and this is not a
                        // restore; a restore continues from the files already present.
                        adminApiConnector.ForceUpload();
                    }
                }

                // finish fix mode, leaving the CVD suspended
                adminApiConnector.FinishCvdIntegrityFixMode(true, dataSignatures, metaSignatures);
                // The suspended state is requested unconditionally here (true is passed above), so
                // this message holds whatever the integrity result was.
                Console.WriteLine("CVD {0} is now suspended. Please resume network operations to synchronize the CVD.", paramCvdId);
            }
        }

        /// <summary>
        /// Close the CVD fix-mode for facing integrity issues.
        /// </summary>
        /// <param name="mgmtServerAddr">Management server address</param>
        /// <param name="paramCvdId">Target CVD</param>
        /// <param name="leaveCvdManuallySuspended">Whether to leave the CVD suspended</param>
        /// <param name="dataSignatures">Data files signatures to set to database</param>
        /// <param name="metaSignatures">Metadata files signatures to set to database</param>
        public static void FinishCvdFixMode(string mgmtServerAddr, long paramCvdId, bool leaveCvdManuallySuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            Console.WriteLine();
            using (var adminApiConnector = new IntegrityAdminApiConnector(mgmtServerAddr, paramCvdId))
            {
                // True keeps the CVD manually suspended after fix-mode ends; false lets it resume
                // on its own.
                if (leaveCvdManuallySuspended)
                {
                    adminApiConnector.FinishCvdIntegrityFixMode(true, dataSignatures, metaSignatures);
                    Console.WriteLine("CVD {0} is now suspended. Please resume network operations to synchronize the CVD.", paramCvdId);
                }
                else
                {
                    adminApiConnector.FinishCvdIntegrityFixMode(false, dataSignatures, metaSignatures);
                }
            }
        }

        /// <summary>
        /// Wait for the device to auto-suspend (such that also the CVD will become suspended)
        /// </summary>
        /// <param name="adminApiConnector">The connector to the server</param>
        /// <returns>Whether the operation succeeded</returns>
        private static bool WaitForAutoSuspended(IntegrityAdminApiConnector adminApiConnector)
        {
            Console.WriteLine(
@"Waiting for active device to be suspended, this may take upto several minutes...");
            DateTime waitBegin = DateTime.Now;
            // Elapsed time is measured with the local clock, so the loop runs about 300000 / 10000
            // = 30 polls before giving up.
            while ((DateTime.Now - waitBegin).TotalMilliseconds < AutoSuspendWaitTime)
            {
                // This is checked before sleeping, so a device that is already suspended returns
                // at once without a 10 second delay.
                if (adminApiConnector.NoActiveContainers())
                {
                    return true;
                }

                Thread.Sleep(AutoSuspendPollTime);
            }

            // A false result here means the device was still active after the full 5 minute wait.
            return false;
        }

        /// <summary>
        /// Report failure to put CVD in integrity fix mode
        /// </summary>
        /// <param name="errorMessage">A failure message</param>
        /// <param name="paramCvdId">The target CVD</param>
        private static void PresentFailMessage(string errorMessage, long paramCvdId)
        {
            Console.WriteLine();
            Console.WriteLine("Failed to prepare CVD {0} for fix-mode: {1}", paramCvdId, errorMessage);
            // The advice is aimed at the operator of the console tool; it does not retry
            // automatically.
            Console.WriteLine("Wait a few seconds and re-run the check");
        }

        /// <summary>timeout for auto-suspend waiting, in milliseconds</summary>
        private const int AutoSuspendWaitTime = 300000;

        /// <summary>poll time-out for auto-suspend waiting, in milliseconds</summary>
        private const int AutoSuspendPollTime = 10000;
    }
}
