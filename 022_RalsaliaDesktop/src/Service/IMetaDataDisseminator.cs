/*
 * Declares metadata application to paths. It spreads MetaData under an in-place predicate, sets a
 * file's metadata by FileSystemId through a path translator, checks whether a directory needs
 * metadata for a signature, and copies security from staging to in-place.
 */
using System.Security.Principal;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Desktop.Service
{
    public interface IMetaDataDisseminator
    {
        void Reset();

        void DisseminateMetadata(string path, MetaData metaData, InPlaceMetaDataPredicate predicate,
            SecurityIdentifier machineSid);

        /// <summary>
        /// This method, DisseminateMetadata and CopySecurityFromStagingToInPlace all take the
        /// machine SID; NeedsDirMetadata and Reset do not.
        /// </summary>
        void SetFileMetadata(string path, MetaData metaData, FileSystemId id,
            IPathTranslator pathTranslator, SecurityIdentifier machineSid);

        bool NeedsDirMetadata(string path, Signature metaSignature);

        void CopySecurityFromStagingToInPlace(string path, IPathTranslator pathTranslator,
            SecurityIdentifier machineSid);
    }
}
