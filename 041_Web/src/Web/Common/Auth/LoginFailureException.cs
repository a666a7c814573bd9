/*
 * Login failure exception that can carry a Win32 error code; the parameterless constructor leaves
 * that code at 0.
 */
using System;

namespace Web.Common.Auth
{
    [Serializable]
    public class LoginFailureException : Exception
    {
        public LoginFailureException() : base()
        {
        }

        public LoginFailureException(string message, int win32Error) : base(message)
        {
            Win32Error = win32Error;
        }

        public int Win32Error { get; set; }
    }
}
