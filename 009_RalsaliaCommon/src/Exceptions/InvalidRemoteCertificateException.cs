/*
 * Wraps the AuthenticationException from a failed remote certificate check, giving a fixed message
 * and keeping the original as inner.
 */
using System;
using System.Security.Authentication;

namespace Ralsalia.Common.Exceptions
{
    public class InvalidRemoteCertificateException : Exception
    {
        public InvalidRemoteCertificateException(AuthenticationException e)
            : base("The remote certificate is invalid according to the validation procedure", e)
        {
        }
    }
}
