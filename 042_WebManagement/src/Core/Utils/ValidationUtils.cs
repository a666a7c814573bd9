using System;

namespace Web.Management.Core.Utils
{
    /// <summary>
    /// Checks on what the browser uploads.
    /// </summary>
    public static class ValidationUtils
    {
        /// <summary>
        /// Refuses an upload longer than maxLength bytes; the error filter answers with its message.
        /// </summary>
        public static void ValidateUploadStreamLength(long length, long maxLength)
        {
            if (length > maxLength)
            {
                throw new Exception(string.Format("The uploaded file is larger than {0} bytes", maxLength));
            }
        }
    }
}
