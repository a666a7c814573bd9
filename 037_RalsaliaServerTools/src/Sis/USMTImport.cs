/*
 * Imports a folder of USMT files into the server through the admin API. Main reads the folder and
 * the server address from command-line options into static fields, then builds an instance whose
 * Run connects and hands the work to the nested UsmtTransferer. The transferer first checks the
 * required files and reads the tool version. It then walks the folder tree to list relative file
 * paths and total their bytes, and opens an import session on the server. Each TransferNext call
 * sends one chunk of up to 1 MiB of the current file, and Run prints progress between calls until
 * the file list is used up. Commit then finishes the session; it is accepted only once the
 * transferer has reached its Done state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Import USMT from folder to SIS")]
    public class USMTImport
    {
        /// <summary>
        /// Filled by ParseOptions and passed on by Main; an option that was not given leaves its
        /// field null, and the null is passed on unchanged.
        /// </summary>
        private static string paramMgmtServerAddress;
        private static string paramUSMTFolderPath;

        private readonly string mgmntIpAddress;
        private readonly string USMTFolderPath;
        private DateTime startTime;
        /// <summary>
        /// Assigned in Run when the connection is made; it is static, so it is shared by every
        /// instance.
        /// </summary>
        private static IAdminApi adminApi;

       
        /// <summary>
        /// Sets up logging with this type as the logger context; LogFactory.Init runs before
        /// SetContext.
        /// </summary>
        public USMTImport(string mgmntIpAddress, string USMTFolderPath)
        {
            this.mgmntIpAddress = mgmntIpAddress;
            this.USMTFolderPath = USMTFolderPath;
            startTime = DateTime.Now;
            LogFactory.Init();
            Logger.SetContext(typeof (USMTImport));
        }

        /// <summary>
        /// With no arguments only the usage text is printed; otherwise any non-fatal exception from
        /// parsing or importing is printed rather than thrown.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }

            try
            {
                ParseOptions(args);
                RunImporUSMTSettings(paramMgmtServerAddress, paramUSMTFolderPath);
            }
            catch (Exception ex)
            {
                // The extra switch is matched exactly and has no leading dash. Because
                // ParseOptions stops at the first argument without a dash, the switch can follow
                // the options: "-USMTPath X propagateExcpetions" parses the first two and stops at
                // the third.
                if (ex.IsExceptionFatal() || Array.Exists(args, str => str == "propagateExcpetions"))
                {
                    throw;
                }

                // The leading carriage return moves back to the start of the in-place progress
                // line before the message is printed.
                Console.WriteLine("\rUnhandled exception during import USMT settins:");
                Console.WriteLine(ex);
            }
        }

        public static void RunImporUSMTSettings(string paramMgmtServerAddress, string paramUSMTPath)
        {
            USMTImport usmtImport = new USMTImport(paramMgmtServerAddress, paramUSMTPath);
            usmtImport.Run();
        }

        private static IAdminApi ConnectToServer(string mgmtServerAddress)
        {
            return new AdminApiProxy(NetUtils.ConstructMgmtAddress(mgmtServerAddress));
        }

        /// <summary>
        /// Reads arguments from the start and stops at the first one that does not begin with "-".
        /// Each known option takes the next argument as its value, and a repeated option overwrites
        /// the earlier value. An option given last with no value makes args[++i] throw
        /// IndexOutOfRangeException, which Main then prints. An unknown dashed option throws
        /// ArgumentException.
        /// </summary>
        private static void ParseOptions(string[] args)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                string curArg = args[i];
                if (!curArg.StartsWith("-"))
                {
                    break;
                }

                switch (curArg)
                {
                    case "-USMTPath":
                        paramUSMTFolderPath = args[++i];
                        break;
                    case "-MirageMgmtIp":
                        paramMgmtServerAddress = args[++i];
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + curArg);
                }
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} [options] ", typeof(USMTImport).Name);
            Console.WriteLine("Options: -USMTPath <path> UNC path for the location a USMT parent folder (contains single USMT package)");
            Console.WriteLine("         -MirageMgmtIp <ip>   Provide mgmt server ip");
        }

        #region Run

        /// <summary>
        /// The steps must run in this order: connect, scan (which also starts the server session),
        /// send chunks until Done, then commit.
        /// </summary>
        public void Run()
        {
            Console.WriteLine("=== Import USMT settings ===");

            adminApi = ConnectToServer(mgmntIpAddress);

            UsmtTransferer transferer = new UsmtTransferer(adminApi, USMTFolderPath);
            UsmtVersionAnalyzer.UsmtVersion usmtVersion = transferer.InitiateScan();
            Console.WriteLine("Importing USMT version {0}.", usmtVersion.UserVersion);

            while (!transferer.Done)
            {
                // The trailing spaces blank out leftovers from a longer earlier line, and
                // resetting CursorLeft makes the next write overwrite this one. For example, a
                // Progress of 0.423 prints "Progress 42%".
                Console.Write("Progress {0}%        ", Math.Round(transferer.Progress*100));
                Console.CursorLeft = 0;
                transferer.TransferNext();
            }

            // The loop ends only when the state is Done, which is the only state in which Commit
            // does not throw.
            transferer.Commit();
            Console.WriteLine("\r\nDone.");
        }

        /// <summary>
        /// A small state machine: Scan until InitiateScan succeeds, then SendData until the file
        /// list is used up, then Done. Cancel leads through the Cancel state to Done, or straight
        /// to Done if no session was started.
        /// </summary>
        private class UsmtTransferer
        {
            private readonly IAdminApi api;
            private readonly string usmtPath;

            /// <summary>
            /// sessionStarted, wasCanceled and currentState are changed under lock(this) in
            /// InitiateScan, TransferNext and Cancel.
            /// </summary>
            private bool sessionStarted;
            private bool wasCanceled;
            private State currentState;
            private long totalDataBytes;
            private long bytesDone;
            private int sessionId;

            /// <summary>
            /// A non-null currentStream means a file has been opened on the server as currentFileId
            /// and still has data left to send.
            /// </summary>
            private IEnumerator<string> fileEnumerator;
            private Stream currentStream;
            private int currentFileId;

            public UsmtTransferer(IAdminApi api, string usmtPath)
            {
                this.api = api;
                this.usmtPath = usmtPath;
                currentState = State.Scan;
            }

            /// <summary>
            /// Validation and the scan come before the server session is started, so a bad folder
            /// throws before anything exists on the server. The enumerator is taken from the full
            /// path list, and the file count is fixed at this point.
            /// </summary>
            public UsmtVersionAnalyzer.UsmtVersion InitiateScan()
            {
                UsmtVersionAnalyzer.UsmtVersion userLogicalVersion = ValidateUsmtDir();
                List<string> paths = ScanWork();

                fileEnumerator = paths.GetEnumerator();

                lock (this)
                {
                    // This flag tells Cancel whether there is a server session that HandleCancel
                    // must cancel.
                    sessionStarted = true;
                }

                sessionId = api.UsmtStartImport();
                currentState = State.SendData;

                return userLogicalVersion;
            }

            /// <summary>
            /// Clears wasCanceled whenever the state is neither Cancel nor Done. Then it runs one
            /// step for the current state: Scan throws, SendData sends one chunk, Cancel cancels on
            /// the server, and Done does nothing.
            /// </summary>
            public void TransferNext()
            {
                lock (this)
                {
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

            /// <summary>
            /// Has no effect once the state is Done. Before InitiateScan has set sessionStarted,
            /// there is nothing on the server to undo, so the state goes straight to Done.
            /// Otherwise the next TransferNext performs the cancel.
            /// </summary>
            public void Cancel()
            {
                lock (this)
                {
                    if (currentState == State.Done)
                    {
                        return;
                    }

                    currentState = sessionStarted ? State.Cancel : State.Done;
                    wasCanceled = true;
                }
            }

            #region State Members

            public float Progress
            {
                get
                {
                    // Totals zero before the scan and for a folder whose files are all empty;
                    // returning 0 here avoids dividing by zero. For example, 3 MiB done of 12 MiB
                    // gives 0.25.
                    if (totalDataBytes == 0)
                    {
                        return 0;
                    }

                    return (float)bytesDone / (float)totalDataBytes;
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

            #endregion

            private UsmtVersionAnalyzer.UsmtVersion ValidateUsmtDir()
            {
                // Each required name is checked relative to the folder root; the first one missing
                // throws and names its full path.
                foreach (string file in ManagementConstants.UsmtRequiredFiles)
                {
                    if (!File.Exists(Path.Combine(usmtPath, file)))
                        throw new InvalidOperationException("Required file does not exist: " + Path.Combine(usmtPath, file));
                }

                // The version is read from amd64\scanstate.exe, which is assumed to be one of the
                // required files just checked.
                var info = FileVersionInfoWrapper.GetVersionInfo(Path.Combine(usmtPath, "amd64\\scanstate.exe"));
                return UsmtVersionAnalyzer.AnalyzeVersion(info);
            }

            #region ScanWork

            // Scan work, can be a long blocking call
            private List<string> ScanWork()
            {
                // totalDataBytes is set only after the whole tree has been walked, so Progress
                // stays 0 until then.
                long usmtDataBytes = 0;
                var paths = new List<string>();

                DirectoryInfo parentDir = new DirectoryInfo(usmtPath);
                ScanDir(parentDir, string.Empty, ref usmtDataBytes, paths);

                totalDataBytes = usmtDataBytes;
                return paths;
            }

            /// <summary>
            /// Walks the tree depth-first, handling every subdirectory before the files of the
            /// current directory, so deeper files come earlier in the list. Paths are built from an
            /// empty root, so a file directly under the folder is listed by its name alone. A file
            /// in the amd64 folder is listed as "amd64\scanstate.exe". File lengths are added to
            /// the shared total through the ref parameter.
            /// </summary>
            private static void ScanDir(DirectoryInfo scanDir, string currentRelativePath, ref long totalData,
                ICollection<string> filePaths)
            {
                foreach (DirectoryInfo subDir in scanDir.GetDirectories())
                {
                    ScanDir(subDir, Path.Combine(currentRelativePath, subDir.Name), ref totalData, filePaths);
                }

                foreach (FileInfo file in scanDir.GetFiles())
                {
                    totalData += file.Length;
                    filePaths.Add(Path.Combine(currentRelativePath, file.Name));
                }
            }

            #endregion

            #region Commit & Rollback

            /// <summary>
            /// Finishes the server session; it throws unless the state is Done.
            /// </summary>
            public void Commit()
            {
                if (currentState == State.Done)
                {
                    api.UsmtFinishImport(sessionId);
                }
                else
                {
                    throw new InvalidOperationException("can't call Commit on a usmtTransferer not in Done state");
                }
            }

            /// <summary>
            /// Cancels the server session; it is accepted only in the Done state, as Commit is.
            /// </summary>
            public void Revert()
            {
                if (currentState == State.Done)
                {
                    api.UsmtCancelImport(sessionId);
                }
                else
                {
                    throw new InvalidOperationException("can't call Revert on a usmtTransferer not in Done state");
                }
            }

            #endregion

            #region State handling

            private enum State
            {
                Scan,
                SendData,
                Cancel,
                Done
            }

            #region ContinueTransfer

            /// <summary>
            /// Each call sends exactly one chunk. With no open file, it moves to the next path; if
            /// none is left, it sets Done and sends nothing. The first chunk of a file goes with
            /// UsmtOpenFile, which returns the id that later chunks of that file use. For a 2.5 MiB
            /// file, three calls send 1 MiB, 1 MiB and 0.5 MiB, and the third is flagged last. An
            /// empty file reads 0 bytes, with position 0 equal to length 0, so it is opened and
            /// marked last in a single call.
            /// </summary>
            private void ContinueTransfer()
            {
                bool isLast;
                if (currentStream == null)
                {
                    if (!fileEnumerator.MoveNext())
                    {
                        currentState = State.Done;
                        return;
                    }

                    currentStream = new FileStream(Path.Combine(usmtPath, fileEnumerator.Current),
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 1 << 20,
                        options: FileOptions.SequentialScan);

                    byte[] data = ReadData();
                    isLast = currentStream.Position == currentStream.Length;
                    currentFileId = api.UsmtOpenFile(sessionId, fileEnumerator.Current, data, isLast);
                    bytesDone += data.Length;
                }
                else
                {
                    byte[] data = ReadData();
                    isLast = currentStream.Position == currentStream.Length;
                    api.UsmtTransferFileData(sessionId, currentFileId, data, isLast);
                    bytesDone += data.Length;
                }

                // Closing the file and clearing the field makes the next call move on to the next
                // path.
                if (isLast)
                {
                    currentStream.Close();
                    currentStream = null;
                }
            }

            /// <summary>
            /// Makes one Read call of up to 1 MiB and returns a right-sized array when fewer bytes
            /// arrive. A short read leaves the position below the length, so the caller sends the
            /// rest of the file on later calls.
            /// </summary>
            private byte[] ReadData()
            {
                const int Mb = 1 << 20;

                var data = new byte[Mb];
                int bytesRead = currentStream.Read(data, 0, Mb);

                var ret = data;
                if (bytesRead != Mb)
                {
                    ret = new byte[bytesRead];
                    Buffer.BlockCopy(data, 0, ret, 0, bytesRead);
                }

                return ret;
            }

            #endregion

            #region HandleCancel

            /// <summary>
            /// Cancels the session on the server, then releases the open file and the path
            /// enumerator, and ends in Done so Run's loop stops.
            /// </summary>
            private void HandleCancel()
            {
                api.UsmtCancelImport(sessionId);

                if (currentStream != null)
                {
                    currentStream.Close();
                    currentStream = null;
                }

                if (fileEnumerator != null)
                {
                    fileEnumerator.Dispose();
                }

                currentState = State.Done;
            }

            #endregion

            #endregion
        }

        #endregion
    }
}
