using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Certificates of a backed-up desktop.
    /// </summary>
    public class CertificateBundleMap : ICertificateStore
    {
        private readonly Dictionary<string, string> certificatesByHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CertificateBundleMap()
            : this(CertificateBundle.CreateEmptyBundle())
        {
        }

        /// <summary>
        /// Certificates are looked up by their hash, the base-64 thumbprint an EFS user entry
        /// carries.
        /// </summary>
        public CertificateBundleMap(CertificateBundle bundle)
        {
            Bundle = bundle;
            foreach (CertificateItem item in bundle.Certificates ?? new CertificateItem[0])
            {
                certificatesByHash[item.Hash] = item.Data;
            }
        }

        public CertificateBundle Bundle { get; private set; }

        public bool ShouldEncryptAsUser
        {
            get { return false; }
        }

        public string SystemEfsHash
        {
            get { return Bundle.SystemEfsHash; }
        }

        /// <summary>
        /// The DER certificate whose thumbprint is hashBlob, or null when the bundle lacks it.
        /// </summary>
        public byte[] GetRawCertificate(SecurityIdentifier sid, byte[] hashBlob)
        {
            string data;
            if (!certificatesByHash.TryGetValue(Convert.ToBase64String(hashBlob), out data))
            {
                return null;
            }
            return ExtractCertificateRawData(Convert.FromBase64String(data));
        }

        /// <summary>
        /// Reads a certificate as stored (DER, or a serialized store element on Windows) and
        /// returns its plain DER-encoded certificate, without the store's extra properties.
        /// </summary>
        public static byte[] ExtractCertificateRawData(byte[] fullCertificate)
        {
            return new X509Certificate2(fullCertificate).RawData;
        }
    }
}
