/*
 * Models an upload that finished with some files failing. UploadPartiallySucceededInfo is an
 * immutable pair of IO error code and file path with value equality. UploadPartiallySucceededError
 * is a ServerError that carries a list of those pairs while reporting IsSuccess as true. Its
 * Equals compares the failure lists in order before deferring to the base ServerError comparison.
 * LogMismatches writes each failure's ToString at info level when it is given this error type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common
{
    /// <summary>
    /// Describes a single file that failed during a partially successful upload.
    /// </summary>
    public class UploadPartiallySucceededInfo : IEquatable<UploadPartiallySucceededInfo>
    {
        private readonly Int32 ioErrorCode;
        private readonly String filepath;

        public UploadPartiallySucceededInfo(Int32 ioErrorCode, String filepath)
        {
            this.ioErrorCode = ioErrorCode;
            this.filepath = filepath;
        }

        public Int32 IoErrorCode
        {
            get { return ioErrorCode; }
        }

        public String FilePath
        {
            get { return filepath; }
        }

        public override String ToString()
        {
            return String.Format("Upload partial success error on '{0}' with IoErrorCode: {1}.",
                filepath, ioErrorCode);
        }

        #region Equals

        public bool Equals(UploadPartiallySucceededInfo other)
        {
            if (ReferenceEquals(null, other)) return false;

            if (ReferenceEquals(this, other)) return true;

            // The path comparison is ordinal and case-sensitive, and two null paths are equal.
            return other.ioErrorCode == ioErrorCode && Equals(other.filepath, filepath);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;

            if (ReferenceEquals(this, obj)) return true;

            // Requires an exact type match, so an instance of a derived type is never equal to
            // this one.
            if (obj.GetType() != typeof(UploadPartiallySucceededInfo)) return false;

            return Equals((UploadPartiallySucceededInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the error code times 397 with the path hash. Inside unchecked, an
                // overflowing multiply wraps instead of throwing, and a null path contributes 0.
                int result = ioErrorCode * 397;

                result = result ^ (filepath != null ? filepath.GetHashCode() : 0);

                return result;
            }
        }

        #endregion
    }

    /// <summary>
    /// Represents a CSLA result that denotes an upload to the server.
    /// </summary>
    [Serializable]
    public class UploadPartiallySucceededError : ServerError
    {
        private static readonly Ralsalia.Common.Logger.ILogger logger = LogFactory.GetLogger(typeof(UploadPartiallySucceededError));

        public IList<UploadPartiallySucceededInfo> Failures { get; private set; }

        public UploadPartiallySucceededError()
            : this(new List<UploadPartiallySucceededInfo>())
        {
        }

        public UploadPartiallySucceededError(IList<UploadPartiallySucceededInfo> failures)
            : base(Code.UploadPartiallySucceededError)
        {
            // The list is stored as given, so a caller that later changes it also changes this
            // error's Failures.
            Failures = failures;
        }

        public override bool IsSuccess
        {
            get
            {
                // A partial upload counts as success; the failed files are reported only through
                // Failures.
                return true;
            }
        }

        #region Equals

        public override bool Equals(ServerError other)
        {
            var serverError = other as UploadPartiallySucceededError;
            if (serverError == null)
            {
                return false;
            }

            // Failures must match in count and order, so the same failures listed in a different
            // order are unequal.
            if (Failures.Count != serverError.Failures.Count)
            {
                return false;
            }

            for (int i = 0; i < Failures.Count; i++)
            {
                if (!Failures[i].Equals(serverError.Failures[i]))
                {
                    return false;
                }
            }

            return base.Equals(other);
        }

        /// <summary>
        /// Logs nothing for any other ServerError type or for null.
        /// </summary>
        public static void LogMismatches(ServerError status)
        {
            var serverError = status as UploadPartiallySucceededError;
            if (serverError != null)
            {
                foreach (var info in serverError.Failures)
                {
                    logger.Info(info.ToString());
                }
            }
        }

        #endregion
    }
}
