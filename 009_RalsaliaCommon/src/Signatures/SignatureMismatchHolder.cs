/*
 * Collects signature mismatches up to a size limit, notes when more arrive than it keeps, and
 * turns them into a SignatureMismatchError.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Common.Signatures
{
    public class SignatureMismatchHolder
    {
        public const int DefaultSizeLimit = 100;

        private readonly int sizeLimit;
        private readonly List<SignatureMismatchInfo> mismatches;
        private bool hasMoreMismatches;

        public SignatureMismatchHolder()
            : this(DefaultSizeLimit)
        {
        }

        public SignatureMismatchHolder(int sizeLimit)
        {
            this.sizeLimit = sizeLimit;
            this.mismatches = new List<SignatureMismatchInfo>();
            this.hasMoreMismatches = false;
        }

        public bool HasMismatches()
        {
            return mismatches.Count > 0;
        }

        /// <summary>
        /// Copies the exception's path, signatures, sizes and mismatch type into a record and
        /// stores it under the same limit.
        /// </summary>
        public void AddMismatch(SignatureMismatchException error)
        {
            SignatureMismatchInfo mismatch = new SignatureMismatchInfo(error.Path, error.ExpectedSignature, error.ActualSignature, error.ExpectedSize, error.ActualSize, error.SigMismatchType);
            AddMismatch(mismatch);
        }

        /// <summary>
        /// Once the list holds sizeLimit items, later ones are dropped and only the flag is set;
        /// with the default of 100, the 101st call sets it and the list stays at 100.
        /// </summary>
        public void AddMismatch(SignatureMismatchInfo mismatch)
        {
            if (mismatches.Count == sizeLimit)
            {
                hasMoreMismatches = true;
            }
            else
            {
                mismatches.Add(mismatch);
            }
        }

        /// <summary>
        /// Hands over the holder's own list rather than a copy, so mismatches added later also
        /// appear in the error.
        /// </summary>
        public SignatureMismatchError CreateErrorObject()
        {
            return new SignatureMismatchError(mismatches, hasMoreMismatches);
        }
    }
}
