/*
 * Describes one request to stream a file: its path, a native request context handle, the request
 * type, the process id and path of the requester, and an index number, along with progress and
 * blocking state. Equality compares both paths without regard to case, the other identifying
 * fields exactly, and the blocked flag. It ignores the progress token and the blocked time.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using Ralsalia.Agent;

    public class StreamRequest
    {
        public string path;
        public IntPtr requestContext;
        public StreamRequestType type;
        public uint requestPid;        
        public Int64 indexNumber;
        public string requestorPath;

        public IProgressToken progressToken;
        public bool isRequestorBlocked;
        public DateTime blockedTime;

        /// <summary>
        /// Leaves every field at its default value, so both paths are null.
        /// </summary>
        public StreamRequest()
        {
        }

        public StreamRequest(string path, IntPtr context, StreamRequestType type, uint requestPid, Int64 indexNumber, string requestorPath)
        {
            this.path = path;
            this.requestContext = context;
            this.type = type;
            this.requestPid = requestPid;
            this.indexNumber = indexNumber;
            this.requestorPath = requestorPath;
            // New requests start unblocked and without a progress token.
            this.progressToken = null;
            this.isRequestorBlocked = false;
        }

        public override bool Equals(object obj)
        {
            StreamRequest other = obj as StreamRequest;
            if (other == null)
            {
                return false;
            }
            return EqualCheck(other);
        }

        public bool Equals(StreamRequest other)
        {
            if (other == null)
            {
                return false;
            }
            return EqualCheck(other);
        }

        private bool EqualCheck(StreamRequest other)
        {
            return string.Compare(other.path, path, StringComparison.OrdinalIgnoreCase) == 0
                    && other.requestContext == requestContext
                    && other.type == type
                    && other.requestPid == requestPid
                    && other.indexNumber == indexNumber
                    && string.Compare(other.requestorPath, requestorPath, StringComparison.OrdinalIgnoreCase) == 0
                    && other.isRequestorBlocked == isRequestorBlocked;
        }

        public override int GetHashCode()
        {
            // Upper-casing both paths makes paths that differ only in case hash alike, which
            // matches the case-insensitive comparison in EqualCheck.
            string hash = string.Format("{0}{1}{2}{3}{4}{5}{6}", path.ToUpper(), requestContext, type, requestPid, indexNumber, requestorPath.ToUpper(), isRequestorBlocked);
            return hash.GetHashCode();
        }
    }
}
