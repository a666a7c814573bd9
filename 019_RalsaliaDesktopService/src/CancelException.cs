/*
 * Exception type that carries no message or data of its own; only its type distinguishes it.
 */
namespace Ralsalia.Desktop.Service
{
    using System;

    public class CancelException : Exception
    {
        public CancelException() { }
    }
}
