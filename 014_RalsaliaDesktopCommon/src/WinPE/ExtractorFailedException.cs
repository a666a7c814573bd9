/*
 * Defines an exception whose only constructor takes a message and the causing inner exception.
 */
using System;

namespace Ralsalia.Desktop.Common.WinPE
{
    public class ExtractorFailedException : Exception
    {
        public ExtractorFailedException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
