using System.Collections.Generic;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// A stream rebuilt from a diff, checked against the signatures of its fixed-size blocks once
    /// written. Validation covers the whole file, or only the blocks from the stream's position at
    /// wrapping on, when validateAll is false.
    /// </summary>
    public class BlockSignedFileStream : FileStreamDecorator
    {
        /// <summary>
        /// The block size the sending agent signs with (one MiB).
        /// </summary>
        public const int BlockSize = 1048576;

        private readonly IList<BlockInfo> blockSignatures;
        private readonly long validateFrom;

        public BlockSignedFileStream(IFileStream stream, string name, IList<BlockInfo> blockSignatures, bool validateAll)
            : base(name, stream)
        {
            this.blockSignatures = blockSignatures;
            validateFrom = validateAll ? 0 : stream.Position;
        }

        /// <summary>
        /// Throws BlockSignatureMismatchException for the first block whose content does not have
        /// its signature, or when the file's length does not give as many blocks as were signed.
        /// </summary>
        public void Validate()
        {
            long length = srcStream.Length;
            int blockCount = (int)((length + BlockSize - 1) / BlockSize);
            if (blockCount != blockSignatures.Count)
            {
                throw new BlockSignatureMismatchException(Signature.NullSignature, Signature.NullSignature, path,
                    blockCount, blockSignatures.Count, length, length);
            }

            var buffer = new byte[BlockSize];
            for (int index = (int)(validateFrom / BlockSize); index < blockCount; index++)
            {
                long position = (long)index * BlockSize;
                int size = (int)System.Math.Min(BlockSize, length - position);
                srcStream.Seek(position);
                int read = 0;
                int last;
                while (read < size && (last = srcStream.Read(buffer, read, size - read)) > 0)
                {
                    read += last;
                }

                Signature actual;
                using (var calc = new SignatureCalc())
                {
                    actual = calc.CalculateSignature(buffer, 0, read);
                }
                Signature expected = blockSignatures[index].Signature;
                if (!actual.Equals(expected))
                {
                    throw new BlockSignatureMismatchException(expected, actual, path, index, blockCount, length, position);
                }
            }
        }
    }
}
