/*
 * Builds storage paths for per-file cache records and computes signatures for paths, metadata and
 * stream content. GetStoragePath hashes the lowercased path and splits the signature text into a
 * two-character subdirectory plus the remainder, which spreads records over many folders.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Helper class for meta data work
    /// </summary>
    public class FileInfoCacheUtils
    {
        /// <summary>
        /// Example: with signature text abcdef and suffix .x, the result is the context string
        /// followed by \ab\cdef.x.
        /// </summary>
        public static string GetStoragePath(FileSystemId context, string path, string suffix)
        {
            Signature pathSignature = GetPathSignature(path);
            string layeredPath = ToLayeredPath(pathSignature);
            return context.ToString() + layeredPath + suffix;
        }

        internal const int CacheLayerChars = 2;
        public static Signature GetPathSignature(string path)
        {
            using (var calc = new SignatureCalc())
            {
                // Lowercasing first makes paths that differ only in letter case map to the same
                // signature and record.
                string lower = StringUtils.ToLower(path);
                return calc.CalculateSignature(lower);
            }
        }

        /// <summary>
        /// Meta data signature calculation
        /// </summary>
        /// <param name="meta">meta data</param>
        /// <returns>new signature object</returns>
        public static Signature CalculateSignature(MetaData meta)
        {
            return SignatureCalc.CalculateSignature(meta);
        }

        /// <summary>
        /// Calculates the signature for the content behindt the stream
        /// </summary>
        /// <param name="stream">content stream</param>
        /// <returns>the calculated signature</returns>
        public static Signature CalculateSignature(IFileStream stream)
        {
            using (var calc = new SignatureCalc())
            {
                return calc.CalculateSignature(stream);
            }
        }

        private static string ToLayeredPath(Signature signature)
        {
            string name = signature.ToString();

            // A capacity of name.Length plus 2 covers the two inserted backslashes. The signature
            // text needs at least CacheLayerChars characters for both Substring calls to succeed.
            var str = new System.Text.StringBuilder(name.Length + CacheLayerChars);
            str.Append('\\');
            str.Append(name.Substring(0, CacheLayerChars));
            str.Append('\\');
            str.Append(name.Substring(CacheLayerChars));

            return str.ToString();
        }
    }
}
