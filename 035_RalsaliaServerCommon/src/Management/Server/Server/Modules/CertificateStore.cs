using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The certificates kept in the database. A certificate file (DER, PKCS#7 or PKCS#12) may
    /// hold several; each is stored once, by thumbprint, with its DER form as Base64 payload.
    /// </summary>
    public class CertificateStore : ICertificateStore
    {
        private readonly IServerCommonEnvironment environment;

        public CertificateStore(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// Returns the file's certificates as stored, those already known included.
        /// </summary>
        public IList<Certificate> AddCertificates(byte[] certificatefile)
        {
            var file = new X509Certificate2Collection();
            file.Import(certificatefile);
            var certificates = file.Cast<X509Certificate2>().GroupBy(c => c.Thumbprint).Select(g => g.First()).ToList();
            return environment.Storage.RunUpdate(s =>
                {
                    var operations = environment.CommonStorageOperations;
                    IList<Certificate> known = operations.GetCertificatesByThumbprints(s, certificates.Select(c => c.Thumbprint).ToList());
                    return certificates.Select(c => known.FirstOrDefault(k => k.Thumbprint == c.Thumbprint) ?? operations.AddCertificate(s, new Certificate
                        {
                            Name = c.GetNameInfo(X509NameType.SimpleName, false),
                            Subject = c.Subject,
                            IssuedBy = c.Issuer,
                            ActivationDate = c.NotBefore.ToUniversalTime(),
                            ExpirationDate = c.NotAfter.ToUniversalTime(),
                            Thumbprint = c.Thumbprint,
                            Payload = Convert.ToBase64String(c.RawData)
                        })).ToList();
                });
        }

        public IList<Certificate> GetAllCertificates()
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetAllCertificates(s));
        }

        public IList<Certificate> GetCertificates(IList<long> certificateIds)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetCertificates(s, certificateIds));
        }

        public void DeleteCertificates(IList<long> certificateIds)
        {
            environment.Storage.RunUpdate(s => environment.CommonStorageOperations.DeleteCertificates(s, certificateIds));
        }
    }
}
