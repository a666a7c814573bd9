using System;

namespace Ralsalia.Common.Exceptions
{
    /// <summary>
    /// When a thrown exception is an instance of this.
    /// means that snapshot creation failed because of a soft error.
    /// </summary>
    public class VssSnapshotException:System.Exception
    {
        /// <summary>
        /// Reserved for snapshot failures counted as soft errors; other failures should use other
        /// exception types.
        /// </summary>
        public VssSnapshotException(string message)
            : base(message)
        {
        }
    }
}
