/*
 * Reports a data block whose signature differs from the expected one. It passes
 * ValidationException a message built from both signatures, the path and the block position, and
 * tags the mismatch as DataSignatureMismatch.
 */
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Common.Signatures
{
    public class BlockSignatureMismatchException : ValidationException
    {
        public BlockSignatureMismatchException(Signature expected, Signature actual, string path, int blockIndex, int blockCount, long fileSize, long position)
            : base(FormatMessage(expected, actual, path, blockIndex, blockCount, fileSize, position), path, expected, actual, -1, fileSize, SignatureMismatchType.DataSignatureMismatch)
        {
        }

        private static string FormatMessage(
            Signature expected, Signature actual, string path, int blockIndex, int blockCount, long fileSize, long position)
        {
            // The block size in the message is the fixed value 1048576 (1024 * 1024) bytes, not
            // one of the arguments.
            string debugInfo = string.Format("Mismatch at block index {0}, expected number of blocks is {1}, block-size is {2}, stream size is {3}, current stream position is {4}",
                blockIndex, blockCount, 1048576, fileSize, position);
            return string.Format("The block signatures don't match. Expected={0}, Actual={1}, Path={2}, Additional-Info='{3}'", expected, actual, path, debugInfo);
        }
    }
}
