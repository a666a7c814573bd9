/*
 * Base for validation failures. It holds the path, the expected and actual signatures and sizes,
 * and the mismatch type as read-only values fixed at construction. PartialDiffMismatchException is
 * one concrete case.
 */
using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Exceptions
{
    public abstract class ValidationException : ApplicationException
    {
        /// <summary>
        /// Stands for a size that was not measured; subclasses pass it as the actual size.
        /// </summary>
        public const long SizeUnknown = -1;

        private readonly string path;
        private readonly Signature expectedSignature;
        private readonly Signature actualSignature;
        private readonly long expectedSize;
        private readonly long actualSize;
        private readonly SignatureMismatchType sigMismatchType;

        /// <summary>
        /// Protected, so only subclasses build it; each passes its own mix of known and unknown
        /// values.
        /// </summary>
        protected ValidationException(string message, string path, Signature expectedSignature, Signature actualSignature, long expectedSize, long actualSize, SignatureMismatchType sigMismatchType) : base(message)
        {
            this.path = path;
            this.expectedSignature = expectedSignature;
            this.actualSignature = actualSignature;
            this.expectedSize = expectedSize;
            this.actualSize = actualSize;
            this.sigMismatchType = sigMismatchType;
        }

        public string Path
        {
            get { return path; }
        }

        public Signature ExpectedSignature
        {
            get { return expectedSignature; }
        }

        public Signature ActualSignature
        {
            get { return actualSignature; }
        }

        public long ExpectedSize
        {
            get { return expectedSize; }
        }

        public long ActualSize
        {
            get { return actualSize; }
        }

        public SignatureMismatchType SigMismatchType
        {
            get { return sigMismatchType; }
        }
    }

    /// <summary>
    /// Reports a partial diff whose data signature differs; the actual size is always SizeUnknown
    /// and the mismatch type always DataSignatureMismatch.
    /// </summary>
    public class PartialDiffMismatchException : ValidationException
    {
        public PartialDiffMismatchException(string message, string path, Signature expectedSignature, Signature actualSignature, long expectedSize)
            : base(message, path, expectedSignature, actualSignature, expectedSize, SizeUnknown, SignatureMismatchType.DataSignatureMismatch)
        {
        }
    }
}
