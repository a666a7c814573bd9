/*
 * Stores in one byte whether a data (0) or metadata (1) signature mismatched.
 */
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Exceptions
{
    public enum SignatureMismatchType : byte
    {
        DataSignatureMismatch = 0,
        MetaDataSignatureMismatch,
    }
}
