/*
 * Carries the outcome of adding a block to a container: a status plus the number of bytes written,
 * with shared ContainerOverflow and Failure values that both report zero bytes.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;


namespace Ralsalia.Net.ChunkStore
{
    public enum AddBlockResultStatus
    {
        Success,
        ContainerOverflow,
        Failure
    }

    public struct AddBlockResult
    {
        public AddBlockResultStatus Status;
        /// <summary>
        /// Bytes that reached disk. Zero when the block only joined the pending queue and no flush
        /// happened.
        /// </summary>
        public long BytesWritten;

        public AddBlockResult(AddBlockResultStatus status, long bytesWritten)
        {
            this.Status = status;
            this.BytesWritten = bytesWritten;
        }

        public static readonly AddBlockResult ContainerOverflow = new AddBlockResult(AddBlockResultStatus.ContainerOverflow, 0);
        public static readonly AddBlockResult Failure = new AddBlockResult(AddBlockResultStatus.Failure, 0);
    }
}
