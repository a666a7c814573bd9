/*
 * Holds byte and file progress counts and totals in plain fields, with a cancel flag that makes
 * later writes to ByteCount or FileCount throw CancelException.
 */
using Ralsalia.Agent;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
    public class ManualProgressToken : IProgressToken
    {
        private ulong currentBytes;
        private ulong totalBytes;
        private ulong currentFiles;
        private ulong totalFiles;
        /// <summary>
        /// Set by CancelTransfer and never cleared, so once canceled every later count update
        /// throws.
        /// </summary>
        private bool canceled;

        public ulong ByteCount
        {
            get { return currentBytes; }
            set { CheckCanceled(); currentBytes = value; }
        }

        public ulong FileCount
        {
            get { return currentFiles; }
            set { CheckCanceled(); currentFiles = value; }
        }

        public ulong TotalBytes
        {
            get { return totalBytes; }
            set { totalBytes = value; }
        }

        public ulong TotalFiles
        {
            get { return totalFiles; }
            set { totalFiles = value; }
        }

        public void SetTotalBytes(ulong totalBytes)
        {
            this.totalBytes = totalBytes;
        }

        /// <summary>
        /// The cancel source is ignored; any call just sets the flag, while reads and total updates
        /// keep working.
        /// </summary>
        public void CancelTransfer(CancelSource cancelSource = CancelSource.Undefined)
        {
            canceled = true;
        }

        private void CheckCanceled()
        {
            if (canceled)
                throw new CancelException();
        }
    }
}
