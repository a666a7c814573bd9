/*
 * Exception whose only added content is the message passed to the base class.
 */
namespace Ralsalia.Desktop.Service
{
    using System;

    public class ChanglingException : Exception
    {
        public ChanglingException(string message)
            : base(message)
        {
        }
    }
}
