/*
 * Uploads a USMT tool folder to the management server as an import session, one chunk per call.
 * InitiateScan checks the required files, reads the scanstate version, lists every file with the
 * total size and opens a session. The caller then calls TransferNext until Done, each call sending
 * at most one chunk, and finally calls Commit or Revert. Cancel may come between steps, and the
 * next TransferNext then cancels the server session and releases the open file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;
using Management.ClientCommon;
using Management.ClientCommon.Helper;

namespace Ralsalia.Management.ClientLogic.Helper
{
    public class UsmtTransferer : IUsmtTransferer
    {
        private enum State
        {
            Scan,
            SendData,
            Cancel,
            Done
        }

        /// <summary>
        /// One MiB (1,048,576 bytes), used both as the read size and as the FileStream buffer.
        /// </summary>
        private const int TransferSize = 1024 * 1024;

        private readonly IManagementApi api;
        private readonly string usmtPath;
        /// <summary>
        /// Lets Cancel decide whether a server session has to be cancelled or the transferer can go
        /// straight to Done.
        /// </summary>
        private bool sessionStarted;
        private bool wasCanceled;
        private State currentState;
        private long totalDataBytes;
        private long bytesDone;
        private int sessionId;
        private IEnumerator<string> filesToTransfer;
        private Stream currentStream;
        private int currentFileId;

        public UsmtTransferer(IManagementApi api, string usmtPath)
        {
            this.api = api;
            this.usmtPath = usmtPath;
            currentState = State.Scan;
        }

        public UsmtVersionAnalyzer.UsmtVersion InitiateScan()
        {

            var version = ValidateUsmtDir();
            var filesToTransfer = ScanWork();
            // Validation and scanning run before UsmtStartImport, so a missing required file
            // throws before any server session is opened.
            this.filesToTransfer = filesToTransfer.GetEnumerator();

            lock (this)
            {
                sessionStarted = true;
            }

            sessionId = api.UsmtStartImport();
            currentState = State.SendData;

            return version;
        }

        public void TransferNext()
        {
            lock (this)
            {
                // Clears the flag while the transfer is still active, so WasCanceled reads true
                // only after Cancel has moved the state to Cancel or Done.
                if (currentState != State.Cancel && currentState != State.Done)
                {
                    wasCanceled = false;
                }
            }

            switch (currentState)
            {
                case State.Scan:
                    throw new InvalidOperationException("Must intialize before starting transfer");
                case State.SendData:
                    ContinueTransfer();
                    break;
                case State.Cancel:
                    HandleCancel();
                    break;
            }
        }

        public void Cancel()
        {
            lock (this)
            {
                if (currentState == State.Done)
                    return;
                // Before InitiateScan there is no session, so the state becomes Done at once.
                // Otherwise the next TransferNext performs the server-side cancel.
                currentState = sessionStarted ? State.Cancel : State.Done;
                wasCanceled = true;
            }
        }

        public float Progress
        {
            get
            {
                // Returns 0 rather than dividing by zero when the scan found no data. For example,
                // 3 MiB sent of 12 MiB gives 0.25.
                if(totalDataBytes == 0)
                    return 0f;
                return (float)bytesDone / totalDataBytes;
            }
            
        }

        public bool Done
        {
            get { return currentState == State.Done; }
        }

        public bool WasCanceled
        {
            get { return wasCanceled; }
        }

        private UsmtVersionAnalyzer.UsmtVersion ValidateUsmtDir()
        {
            foreach (var usmtFile in ManagementConstants.UsmtRequiredFiles)
            {
                // Stops at the first missing required file and reports a USMT import validation
                // fault with no arguments.
                if (!File.Exists(Path.Combine(usmtPath,usmtFile)))
                {
                    throw new FaultException<ManagementServerFaultCode>(
                        new ManagementServerFaultCode(
                            ServerEventMajorCode.USMT_IMPORT_FAILED,
                            ServerEventMinorCode.USMT_IMPORT_FAILED_VALIDATION,
                            new string[0]));
                }
            }

            var scanVersionInfo = FileVersionInfoWrapper.GetVersionInfo(Path.Combine(usmtPath, @"amd64\scanstate.exe"));
            return UsmtVersionAnalyzer.AnalyzeVersion(scanVersionInfo);
            
        }

        private List<string> ScanWork()
        {
            long totalDataSize = 0;
            var res = new List<string>();
            var rootDir = new DirectoryInfo(usmtPath);
            ScanDir(rootDir, string.Empty, ref totalDataSize, res);
            totalDataBytes = totalDataSize;
            return res;
        }

        private static void ScanDir(DirectoryInfo scanDir, string currentRelativePath, ref long totalData, ICollection<string> filePaths)
        {
            foreach (var directory in scanDir.GetDirectories())
            {
                // Subdirectories are walked before the files of the same folder. Paths start from
                // an empty root, so a file under amd64 is listed as amd64 combined with its name.
                ScanDir(directory, Path.Combine(currentRelativePath, directory.Name), ref totalData, filePaths);
            }
            foreach (var file in scanDir.GetFiles())
            {
                totalData += file.Length;
                filePaths.Add(Path.Combine(currentRelativePath, file.Name));
            }
        }

        public void Commit()
        {
            if (currentState != State.Done)
                throw new InvalidOperationException("can't call Commit on a usmtTransferer not in Done state");
            api.UsmtFinishImport(sessionId);
        }

        public void Revert()
        {
            if (currentState != State.Done)
                throw new InvalidOperationException("can't call Revert on a usmtTransferer not in Done state");
            api.UsmtCancelImport(sessionId);
        }

        private void ContinueTransfer()
        {
            bool endOfFile;
            if (currentStream == null)
            {
                // An exhausted enumerator means every scanned file has been sent, which ends the
                // transfer.
                if (!filesToTransfer.MoveNext())
                {
                    currentState = State.Done;
                    return;
                }
                currentStream = new FileStream(Path.Combine(usmtPath, filesToTransfer.Current), FileMode.Open, FileAccess.Read, FileShare.Read, TransferSize, FileOptions.SequentialScan);
                var data = ReadData();
                // End of file is judged by the stream position, not by a short read. A file of
                // exactly 1 MiB ends on its first chunk, and an empty file sends one empty chunk
                // flagged as the end.
                endOfFile = currentStream.Position == currentStream.Length;
                // The first chunk opens the file on the server and returns the id that later
                // chunks use. A 2.5 MiB file takes this call plus two UsmtTransferFileData calls.
                currentFileId = api.UsmtOpenFile(sessionId, filesToTransfer.Current, data, endOfFile);
                bytesDone += data.Length;
            }
            else
            {
                var data = ReadData();
                endOfFile = currentStream.Position == currentStream.Length;
                api.UsmtTransferFileData(sessionId, currentFileId, data, endOfFile);
                bytesDone += data.Length;
            }

            if (endOfFile)
            {
                currentStream.Close();
                currentStream = null;
            }
        }

        private byte[] ReadData()
        {
            var buffer = new byte[TransferSize];
            var bytesRead = currentStream.Read(buffer, 0, TransferSize);
            var result = buffer;

            // Only a short read is copied into a smaller array, so the unused tail of the 1 MiB
            // buffer is never sent.
            if (bytesRead != TransferSize)
            {
                result = new byte[bytesRead];
                Buffer.BlockCopy(buffer, 0, result, 0, bytesRead);
            }

            return result;
        }

        private void HandleCancel()
        {
            // Cancels the server session first, then releases the local file and enumerator before
            // the state reports Done.
            api.UsmtCancelImport(sessionId);
            if (currentStream != null)
            {
                currentStream.Close();
                currentStream = null;
            }

            if (filesToTransfer != null)
                filesToTransfer.Dispose();

            currentState = State.Done;
        }
    }
}
