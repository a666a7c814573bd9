/*
 * An IOException for file access blocked by a sharing violation, carrying only a message.
 */
using System.IO;

namespace Ralsalia.Common.Exceptions
{
    public class SharingViolationException : IOException
    {
        public SharingViolationException(string message)
            : base(message)
        {
        }
    }
}
