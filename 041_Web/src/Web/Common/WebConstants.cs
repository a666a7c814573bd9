/*
 * Holds byte-size limits as compile-time constants.
 */
namespace Web.Common
{

    public static class WebConstants
    {
        /// <summary>
        /// Equals 10 × 1024 × 1024 bytes.
        /// </summary>
        public const long MaxCertificateFileSize = 10485760;

        public const long MaxVmxFileSize = 1048576;

        public const long MaxIconImageSize = 4194304;
    }
}
