using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// The certificate calls of the framework: chains are built against this machine's certificate
    /// stores, certificates come from the Base64 DER text the certificate store keeps.
    /// </summary>
    public class CertificateWrapper : ICertificateWrapper
    {
        /// <summary>
        /// True when the chain builds with no error on any of its elements and the certificate
        /// names the organization it was issued to.
        /// </summary>
        public bool BuildChain(X509Chain chain, X509Certificate2 cert)
        {
            bool built = chain.Build(cert);
            bool noErrors = chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.NoError);
            return built && noErrors && HasOrganization(cert);
        }

        private static bool HasOrganization(X509Certificate2 cert)
        {
            return cert.SubjectName.Name != null &&
                   cert.SubjectName.Name.Split(',').Select(p => p.Trim()).Any(p => p.StartsWith("O=", StringComparison.OrdinalIgnoreCase) && p.Length > 2);
        }

        public X509Certificate2 BuildCertificateFromData(string data)
        {
            return new X509Certificate2(Convert.FromBase64String(data));
        }

        public string GetCertificateDetails(X509Certificate2 cert)
        {
            var details = new StringBuilder();
            details.AppendLine("Subject: " + cert.Subject);
            details.AppendLine("Issuer: " + cert.Issuer);
            details.AppendLine("Valid from: " + cert.NotBefore.ToUniversalTime().ToString("u"));
            details.AppendLine("Valid to: " + cert.NotAfter.ToUniversalTime().ToString("u"));
            details.Append("Thumbprint: " + cert.Thumbprint);
            return details.ToString();
        }
    }
}
