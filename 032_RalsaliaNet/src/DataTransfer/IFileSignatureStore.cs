/*
 * Returns the Signature stored for a file path.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.DataTransfer
{
    public interface IFileSignatureStore
    {
        Signature GetSignature(string path);
    }
}
