using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Exceptions
{
    /// <summary>
    /// Content whose signature is not the one expected. The sizes were not compared, so both are
    /// SizeUnknown.
    /// </summary>
    public class SignatureMismatchException : ValidationException
    {
        public SignatureMismatchException(Signature expected, Signature actual, string additionalInfo, string path, SignatureMismatchType sigMismatchType)
            : base(String.Format("The signatures don't match. Expected={0}, Actual={1}, Path={2}, Additional-Info='{3}'", expected, actual, path, additionalInfo), path, expected, actual, SizeUnknown, SizeUnknown, sigMismatchType)
        {
        }
    }
}
