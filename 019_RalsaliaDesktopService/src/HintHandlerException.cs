/*
 * Parameterless exception type that sets no message or inner exception.
 */
using System;

namespace Ralsalia.Desktop.Service
{
    public class HintHandlerException : Exception
    {
        public HintHandlerException()
            : base()
        {
        }
    }
}
