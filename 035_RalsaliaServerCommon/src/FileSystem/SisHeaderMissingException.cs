using System;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A file read as a single-instance-store entry or link does not start with a SIS header.
    /// </summary>
    public class SisHeaderMissingException : ApplicationException
    {
        public SisHeaderMissingException(string message)
            : base(message)
        {
        }
    }
}
