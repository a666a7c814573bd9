using System;

namespace Ralsalia.Server.Common.Registration
{
    /// <summary>
    /// A GUID provider holds no GUID.
    /// </summary>
    public class GuidException : Exception
    {
        public GuidException(string message)
            : base(message)
        {
        }
    }
}
