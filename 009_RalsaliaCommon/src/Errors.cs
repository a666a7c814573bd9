/*
 * Defines the error returned when signatures fail to match. It holds the recorded mismatches in
 * order, plus a flag saying more were found than kept. PartialDiffOutOfSync reuses the same data
 * under its own code, and LogMismatches writes each recorded mismatch to the log.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common
{
    [Serializable]
    public class SignatureMismatchError : ServerError
    {
        /// <summary>
        /// Starts with an empty mismatch list and the overflow flag cleared.
        /// </summary>
        public SignatureMismatchError()
            : this(new List<SignatureMismatchInfo>(), false)
        {
        }

        public SignatureMismatchError(List<SignatureMismatchInfo> mismatches, bool hasMore)
            : this(mismatches, hasMore, Code.SignatureMismatchError)
        {
        }

        /// <summary>
        /// Lets subclasses supply their own error code while keeping the mismatch data.
        /// </summary>
        protected SignatureMismatchError(List<SignatureMismatchInfo> mismatches, bool hasMore, Code code)
            : base(code)
        {
            Mismatches = mismatches;
            HasMoreMismatches = hasMore;
        }

        public List<SignatureMismatchInfo> Mismatches { get; private set; }
        public bool HasMoreMismatches { get; private set; }

        /// <summary>
        /// Equal only when both hold the same number of mismatches and each pair matches in list
        /// order; HasMoreMismatches is not compared, and the base class checks the rest.
        /// </summary>
        public override bool Equals(ServerError other)
        {
            var mismatchError = other as SignatureMismatchError;
            if (mismatchError == null)
            {
                return false;
            }

            if (Mismatches.Count != mismatchError.Mismatches.Count)
            {
                return false;
            }

            for (int i = 0; i < Mismatches.Count; i++)
            {
                if (!Mismatches[i].Equals(mismatchError.Mismatches[i]))
                {
                    return false;
                }
            }

            return base.Equals(other);
        }

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureMismatchError));

        /// <summary>
        /// Logs one info line per mismatch; any status that is not a SignatureMismatchError,
        /// including null, logs nothing.
        /// </summary>
        public static void LogMismatches(ServerError status)
        {
            var mismatchStatus = status as SignatureMismatchError;
            if (mismatchStatus != null)
            {
                foreach (SignatureMismatchInfo mismatch in mismatchStatus.Mismatches)
                {
                    logger.Info(mismatch.ToString());
                }
            }
        }
       
    }

    [Serializable]
    public class PartialDiffOutOfSync : SignatureMismatchError
    {
        public PartialDiffOutOfSync(List<SignatureMismatchInfo> mismatches, bool hasMore)
            :base(mismatches,hasMore,Code.PartialDiffOutOfSync)
            {

            }
    }
}
