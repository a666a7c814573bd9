/*
 * Static helpers for file signatures. Data-and-size lookups and meta signatures go through the
 * agent's signature cache, while CalculateDataSignatureNoCache reads the file itself.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class SignatureCalculator
    {
        #region Private members

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureCalculator));
        #endregion

        public static FileDataInfo CalculateDataSignatureAndSize(IFileOpener fileOpener, string path)
        {
            // Gives the same result as AgentCalculateSignature; it only forwards the call.
            return AgentCalculateSignature(fileOpener, path);
        }

        public static Signature CalculateDataSignatureNoCache(IFileOpener fileOpener, string path)
        {
            using (IFileStream fileStream = fileOpener.OpenFileRead(new FileProperties { path = path }))
            {
                // A null stream yields Signature.NullSignature. Otherwise long.MaxValue is passed
                // as the length bound, so the whole file is read.
                return fileStream == null ? Signature.NullSignature : Self.CalculateSignature(fileStream, long.MaxValue);
            }
        }

        public static FileDataInfo AgentCalculateSignature(IFileOpener opener, string path)
        {
            return Self.GetAgent().GetSignatureCache().GetFileDataInfo(opener, path);
        }

        public static Signature CalculateMetaSignature(IFileOpener fileOpener, string path)
        {
            return Self.GetAgent().GetSignatureCache().CalculateMetaSignature(fileOpener, path);
        }
    }
}
