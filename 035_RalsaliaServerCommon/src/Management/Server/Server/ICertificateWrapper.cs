using System.Security.Cryptography.X509Certificates;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// The X509Chain is passed in, so the caller creates it, sets its ChainPolicy beforehand and
    /// still holds it after BuildChain returns its bool result.
    /// </summary>
    public interface ICertificateWrapper
    {
        /// <summary>
        /// Builds a certificate chain.
        /// </summary>
        /// <param name="chain">
        /// The certificate chain.
        /// </param>
        /// <param name="cert">
        /// The certificate to build the chain for.
        /// </param>
        /// <returns>
        /// Returns a <see cref="bool"/> that indicates whether or not valid organization and no erros are found
        /// </returns>
        bool BuildChain(X509Chain chain, X509Certificate2 cert);

        /// <summary>
        /// Converts the data to a certificate.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <returns>
        /// The <see cref="X509Certificate2"/>.
        /// </returns>
        X509Certificate2 BuildCertificateFromData(string data);

        /// <summary>
        /// Gets the certificate details.
        /// </summary>
        /// <param name="cert">
        /// The cert.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        string GetCertificateDetails(X509Certificate2 cert);
    }
}
