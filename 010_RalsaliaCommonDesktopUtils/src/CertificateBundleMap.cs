using System.Security.Cryptography.X509Certificates;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// Certificates of a backed-up desktop.
    /// </summary>
    public class CertificateBundleMap
    {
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
