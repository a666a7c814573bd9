/*
 * Holds the state of a USMT backup import in one static instance and runs the transfer on a
 * background task. StartImportTask resets the counters and starts ContinueUsmtTransfer only when
 * no task is in progress. Callers then poll GetBytesDone, GetTotalDataBytes and GetCurrentState
 * for progress. The transfer sends files chunk by chunk through a proxy, opening each file on the
 * server with its first chunk. It stops when the file enumerator runs out, which sets Done, or
 * when another caller sets Cancel through ChangeCurrentState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ralsalia.Common.Web;
using Ralsalia.Common.Win32Interop;
using Web.Common;
using Web.Common.WebEnv;

namespace Web.Management.Core.Utils
{
    /// <summary>
    /// Thread-safe singleton which stores the current state of the USMT backup import task
    /// </summary>
    public class UsmtImportWorker
    {
        /// <summary>
        /// Null until the first start; a finished task stays stored until the next start replaces
        /// it.
        /// </summary>
        private Task importTask;
        private long bytesDone;
        private long totalDataBytes;
        private USMTImportState currentUsmtImportState;

        public static UsmtImportWorker GetUsmtImportWorker()
        {
            return importWorker;
        }

        private UsmtImportWorker()
        {
            importTask = null;
            bytesDone = 0;
            totalDataBytes = 0;
        }

        /// <summary>
        /// Returns the same instance as GetUsmtImportWorker.
        /// </summary>
        public static UsmtImportWorker ImportWorker => importWorker;

        /// <summary>
        /// Starts the USMT import task and returns the worker storing the current state of this task
        /// </summary>
        public UsmtImportWorker StartImportTask(IWebEnv webEnv, IEnumerator<string> fileEnumerator, int sessionId, string usmtPath, long totalBytes)
        {
            lock (this)
            {
                // A call made while an import runs leaves the current state untouched, ignores its
                // arguments and returns the same worker.
                if (!HasOnProgressTask())
                {
                    // The session token is read on the calling thread, before the task starts, and
                    // passed into it.
                    SessionToken sessionToken = webEnv.GetSessionData().UserToken;
                    bytesDone = 0;
                    totalDataBytes = totalBytes;
                    ChangeCurrentState(USMTImportState.SendData);
                    // Passing bytesDone by ref points at this field, so each chunk counted in
                    // ContinueTransfer is seen directly by GetBytesDone.
                    importTask = Task.Factory.StartNew(() => ContinueUsmtTransfer(webEnv, sessionToken, fileEnumerator, sessionId, usmtPath, ref bytesDone));
                }
            }
            return importWorker;
        }

        public void ChangeCurrentState(USMTImportState usmtImportState)
        {
            currentUsmtImportState = usmtImportState;
        }

        public long GetBytesDone()
        {
            return bytesDone;
        }

        public long GetTotalDataBytes()
        {
            return totalDataBytes;
        }

        public USMTImportState GetCurrentState()
        {
            return currentUsmtImportState;
        }

        public Task GetImportTask()
        {
            return importTask;
        }

        public bool HasOnProgressTask()
        {
            return importTask != null && !importTask.IsCanceled && !importTask.IsCompleted && !importTask.IsFaulted;
        }

        public void ContinueUsmtTransfer(IWebEnv webEnv, SessionToken token, IEnumerator<string> fileEnumerator, int sessionId, string usmtPath, ref long bytesDone)
        {
            //Enter session
            var impersonator = new UserImpersonator(token);
            // Impersonates the session user before creating a proxy with the same token.
            impersonator.Impersonate();
            //GetInstance proxy
            IWebProxy webProxy = webEnv.CreateProxy(token);

            Stream currentStream = null;
            int currentFileId = 0;
            try
            {
                // The state is checked before every chunk, so a Cancel set by another caller takes
                // effect between chunks and cancels the import on the server.
                while (GetCurrentState() != USMTImportState.Done)
                {
                    if (GetCurrentState() == USMTImportState.Cancel)
                    {
                        webProxy.UsmtCancelImport(sessionId);
                        break;
                    }
                    ContinueTransfer(webProxy, fileEnumerator, sessionId, usmtPath, ref currentStream, ref currentFileId, ref bytesDone);
                }
                // Finishing is requested only when the loop ended through Done, not Cancel.
                if(GetCurrentState() != USMTImportState.Cancel)
                { 
                    webProxy.UsmtFinishImport(sessionId);
                }
            }
            catch (IOException)
            {
                // An IOException marks the state Cancel so pollers see it, then cancels the import
                // on the server. Other exceptions also cancel, then rethrow and fault the task.
                ChangeCurrentState(USMTImportState.Cancel);
                webProxy.UsmtCancelImport(sessionId);
            }
            catch(Exception ex)
            {
                webProxy.UsmtCancelImport(sessionId);
                throw ex;
            }
        }

        private void ContinueTransfer(IWebProxy proxy, IEnumerator<string> fileEnumerator, int sessionId, string usmtPath, ref Stream currentStream, ref int currentFileId, ref long bytesDone)
        {
            bool endOfFile;
            // A null stream means no file is open, so the next file is opened. Its first chunk
            // goes with UsmtOpenFile, whose returned id is used for the file's later chunks.
            if (currentStream == null)
            {
                if (!fileEnumerator.MoveNext())
                {
                    ChangeCurrentState(USMTImportState.Done);
                    return;
                }
                currentStream = new FileStream(Path.Combine(usmtPath, fileEnumerator.Current), FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan);
                byte[] currentChunk = UsmtUtils.ReadData(currentStream);
                // A file is at its end once the read position equals its length. A file that fits
                // in one chunk is opened and finished in a single step.
                endOfFile = currentStream.Position == currentStream.Length;
                currentFileId = proxy.UsmtOpenFile(sessionId, fileEnumerator.Current, currentChunk, endOfFile);
                bytesDone += currentChunk.Length;
            }
            else
            {
                byte[] currentChunk = UsmtUtils.ReadData(currentStream);
                endOfFile = currentStream.Position == currentStream.Length;
                proxy.UsmtTransferFileData(sessionId, currentFileId, currentChunk, endOfFile);
                bytesDone += currentChunk.Length;
            }
            if (endOfFile)
            {
                // Clearing the stream makes the next step open the following file.
                currentStream.Close();
                currentStream = null;
            }
        }

        /// <summary>
        /// Created once, when the type is first used; the private constructor allows no other
        /// instance.
        /// </summary>
        protected static UsmtImportWorker importWorker = new UsmtImportWorker();
    }
}
