/*
 * Gathers the certificates whose enhanced key usage includes the EFS usage from three current-user
 * certificate stores, and returns each as its hash plus Base64 raw data. The static
 * CollectCertificates creates a fresh collector on every call, because Go fills the instance's
 * dictionary in place and nothing clears it. Collect runs once per store and writes into that
 * shared dictionary keyed by certificate hash, so a certificate present in several stores is
 * returned once.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
    public class CertificateCollector
    {
        /// <summary>
        /// Keyed by the hash string, compared case-insensitively. A later store overwrites an
        /// earlier entry with the same hash.
        /// </summary>
        private readonly Dictionary<string, CertificateItem> certificates;

        public static IEnumerable<CertificateItem> CollectCertificates()
        {
            return new CertificateCollector().Go();
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CertificateCollector));

        private CertificateCollector()
        {
            certificates = new Dictionary<string, CertificateItem>(
                StringComparer.OrdinalIgnoreCase);
        }

        private IEnumerable<CertificateItem> Go()
        {
            // Look for personal certificates
            Collect(StoreName.My, StoreLocation.CurrentUser);

            // Look for others certificates
            Collect(StoreName.AddressBook, StoreLocation.CurrentUser);

            // Look for certificates of trusted people
            Collect(StoreName.TrustedPeople, StoreLocation.CurrentUser);

            return certificates.Values;
        }

        private void Collect(StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            foreach (var certificate in store.Certificates)
            {
                // The hex hash string serves both as the dictionary key and as the item's Hash.
                var certHash = certificate.GetCertHashString();
                if (!IsEfsCertificate(certificate))
                {
                    logger.DebugFormat("Certificate ({0}, {1}) doesn't seem like an EFS certificate, skipping",
                                       certHash, certificate.Subject);
                    continue;
                }
                logger.TraceFormat("Collected certificate: Hash {0} Store {1} Location {2} Issuer {3} Subject {4}",
                                   certHash, storeName, storeLocation, certificate.Issuer, certificate.Subject);
                // The raw certificate bytes are Base64 encoded so the item carries only text.
                certificates[certHash] = new CertificateItem
                                             {
                                                 Hash = certHash,
                                                 Data = Convert.ToBase64String(certificate.RawData)
                                             };
            }
            store.Close();
        }

        /// <summary>
        /// The bytes are parsed here, outside the private overload's try. Data that is not a valid
        /// certificate therefore throws from the X509Certificate2 constructor to the caller instead
        /// of returning false.
        /// </summary>
        public static bool IsEfsCertificate(byte[] data)
        {
            var cert = new X509Certificate2(data);
            return IsEfsCertificate(cert);
        }

        /// <summary>
        /// Recieves X509 certificate as parameter and checks if the certificate uses the EFS protocol.
        /// The method checks the enhanced key usages of all EnhancedKeyUsageExtension extensions the certificate has
        /// until it finds the EFS usage or encounters an exception. In the latter case, the certificate is NOT an EFS certificate.
        /// Based on http://www.ietf.org/rfc/rfc3280.txt
        /// and http://msdn.microsoft.com/en-us/library/ms534327%28v=VS.85%29.aspx
        /// </summary>
        private static bool IsEfsCertificate(X509Certificate2 certificate)
        {
            const string efsKeyUsageOid = "1.3.6.1.4.1.311.10.3.4";
            const string enhancedKeyUsageExtensionOid = "2.5.29.37";

            try
            {
                foreach (var extension in certificate.Extensions)
                {
                    // Only enhanced key usage extensions are inspected, and the cast below relies
                    // on this OID match. The string comparison is exact and ordinal.
                    if (!extension.Oid.Value.Equals(enhancedKeyUsageExtensionOid))
                    {
                        continue;
                    }
                    var enhancedKeysUsages = (X509EnhancedKeyUsageExtension)extension;
                    var oidCollection = enhancedKeysUsages.EnhancedKeyUsages;
                    foreach (var usag in oidCollection)
                    {
                        // A single matching usage in any such extension is enough to return true.
                        if (usag.Value.Equals(efsKeyUsageOid))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.WarnFormat("IsEfsCertificate failed, assuming it's not an EFS certificate: {0}", ex.Message);
                return false;
            }
        }
    }
}
