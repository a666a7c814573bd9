using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// Interface for a common files list object
    /// </summary>
    public interface ICommonFilesList
    {
        /// <summary>
        /// Check if a file with the given signature is in the common files list
        /// </summary>
        /// <param name="dataSignature">the signature to be checked</param>
        /// <returns>true if given signature is in the common files list</returns>
        bool IsFileCommon(Signature dataSignature);
    }
}
