/*
 * Exception type with no message, data or members of its own.
 */
using System;

namespace Ralsalia.Desktop.Service
{
    public class SignatureCalculatorException : Exception
    {
        public SignatureCalculatorException()
        {
        }
    }
}
