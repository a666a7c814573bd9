/*
 * A validation failure for a size that differs from the expected one; the actual signature is
 * always recorded as Signature.NullSignature.
 */
using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Exceptions
{
    public class SizeMismatchException : ValidationException
    {
        /// <summary>
        /// Puts both sizes, the path and the extra info into the message, for example Expected=10,
        /// Actual=8.
        /// </summary>
        public SizeMismatchException(long expected, long actual, Signature expectedSignature, string additionalInfo, string path, SignatureMismatchType sigMismatchType)
            : this(String.Format("The sizes don't match. Expected={0}, Actual={1}, Path={2}, Additional-Info='{3}'", expected, actual, path, additionalInfo), path, expected, actual, expectedSignature, sigMismatchType)
        {
        }

        /// <summary>
        /// Used when the actual size is not known: it is stored as SizeUnknown (-1) and left out of
        /// the message.
        /// </summary>
        public SizeMismatchException(long expected, Signature expectedSignature, string additionalInfo, string path, SignatureMismatchType sigMismatchType)
            : this(String.Format("The sizes don't match. Expected={0}, Path={1}, Additional-Info='{2}'", expected, path, additionalInfo), path, expected, SizeUnknown, expectedSignature, sigMismatchType)
        {
        }

        public SizeMismatchException(string message, string path, long expected, long actual, Signature expectedSignature, SignatureMismatchType sigMismatchType)
            : base(message, path, expectedSignature, Signature.NullSignature, expected, actual, sigMismatchType)
        {
        }
    }
}
