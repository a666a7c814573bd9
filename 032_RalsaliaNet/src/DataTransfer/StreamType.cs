/*
 * Byte values run 0 to 3 and then jump: SignatureSetResponse is 6, BlockDiff 7 and
 * PartialBlockDiff 8.
 */
using System;

namespace Ralsalia.Net.DataTransfer
{
    [Serializable]
    public enum StreamType : byte
    {
        FileData,
        FileMeta,
        DirMeta,
        Undefined,
        SignatureSetResponse = 6,
        BlockDiff,
        PartialBlockDiff
    }
}
