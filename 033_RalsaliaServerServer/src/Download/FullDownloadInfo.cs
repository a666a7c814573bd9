/*
 * Holds the data for a full download: image info, a manifest signature, an optional redirect
 * string and a file count, all as public mutable fields.
 */
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Server.Download
{
    public class FullDownloadInfo
    {
        public ImageInfo imageInfo;
        public Signature manifestId;
        public string usmtRedirect;
        /// <summary>
        /// Neither constructor sets this, so it stays 0 until assigned.
        /// </summary>
        public long numOfFiles = 0;

        /// <summary>
        /// Leaves usmtRedirect null by chaining to the three-argument constructor.
        /// </summary>
        public FullDownloadInfo(ImageInfo imageInfo, Signature manifestId)
            : this(imageInfo, manifestId, null)
        {
        }

        public FullDownloadInfo(ImageInfo imageInfo, Signature manifestId, string usmtRedirect)
        {
            this.imageInfo = imageInfo;
            this.manifestId = manifestId;
           this.usmtRedirect = usmtRedirect;
        }
    }

}
