/*
 * Declares an ApplicationException subclass that carries a message and an inner exception.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
	public class FatalException : ApplicationException
	{
        public FatalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
	}
}
