using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The OfflineDomainJoinFailed result of a domain join blob request: the Win32 error of the
    /// failed blob provisioning, or Rejected when the server refused the request outright.
    /// </summary>
    [Serializable]
    public class DomainJoinError : ServerError
    {
        public DomainJoinError(int win32Error, bool rejected)
            : base(Code.OfflineDomainJoinFailed)
        {
            Win32Error = win32Error;
            Rejected = rejected;
        }

        public int Win32Error { get; private set; }

        public bool Rejected { get; private set; }
    }
}
