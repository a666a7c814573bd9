using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Knows no earlier version of any file, so every path maps to the null signature.
    /// </summary>
    public class EmptyFileSignatureStore : IFileSignatureStore
    {
        public Signature GetSignature(string path)
        {
            return Signature.NullSignature;
        }
    }
}
