/*
 * Wraps the InvalidOperationException raised when a category already exists, keeping it as the
 * inner exception.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
    public class CategoryAlreadyExistsException : Exception
    {
        public const string ExceptionStr = "because it already exists";

        public CategoryAlreadyExistsException(InvalidOperationException e)
            : base(ExceptionStr, e)
        {
        }
    }
}
