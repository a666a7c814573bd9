/*
 * A certificate store that makes EfsScarecrow re-encrypt files as the logged-on user.
 * ShouldEncryptAsUser is true, raw certificates are not supported, and the hash and bundle are
 * null.
 */
using System;
using System.Security.Principal;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Desktop.Service
{
    public class EncryptAsUserCertificateStore:ICertificateStore
    {
        /// <summary>
        /// EfsScarecrow only asks for raw certificates when ShouldEncryptAsUser is false, so that
        /// path does not call this method.
        /// </summary>
        public byte[] GetRawCertificate(SecurityIdentifier sid, byte[] hashBlob)
        {
            throw new NotSupportedException();
        }

        public bool ShouldEncryptAsUser
        {
            get { return true; }
        }

        public string SystemEfsHash
        {
            get { return null; }
        }

        public CertificateBundle Bundle
        {
            get { return null; }
        }
    }
}
