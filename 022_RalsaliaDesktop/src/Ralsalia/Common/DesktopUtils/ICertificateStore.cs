/*
 * Returns raw certificate bytes for a user SID and hash blob, and exposes the encrypt-as-user
 * flag, the system EFS hash and a CertificateBundle.
 */
using System.Security.Principal;

using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.DesktopUtils
{
    public interface ICertificateStore
    {
        byte[] GetRawCertificate(SecurityIdentifier sid, byte[] hashBlob);
        bool ShouldEncryptAsUser { get; }
        string SystemEfsHash { get; }
        CertificateBundle Bundle { get; }
    }
}
