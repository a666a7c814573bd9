using System;
using Ralsalia.Common;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The token handed to the agent's callers. It shows the counts of the private token it wraps,
    /// and a cancel completes that token's active handler with a canceled-by-user error.
    /// </summary>
    public class ProgressToken : IProgressToken
    {
        private readonly IPrivateProgressToken token;
        private ulong? totalBytes;
        private ulong? totalFiles;

        public ProgressToken(IPrivateProgressToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// A token for a request with no progress of its own: the counts stay at zero and a
        /// cancel goes to the given handler.
        /// </summary>
        public ProgressToken(IResponseHandler handler)
            : this(new PrivateProgressToken(0, 0) { ActiveHandler = handler })
        {
        }

        public ulong ByteCount
        {
            get { return token.ByteCount; }
            set { token.ByteCount = value; }
        }

        public ulong FileCount
        {
            get { return token.FileCount; }
            set { token.FileCount = value; }
        }

        /// <summary>
        /// The totals are the agent's until set through this token (the marquee zeroes them when
        /// the state changes); from then on the value set is shown.
        /// </summary>
        public ulong TotalBytes
        {
            get { return totalBytes ?? token.TotalBytes; }
            set { totalBytes = value; }
        }

        public ulong TotalFiles
        {
            get { return totalFiles ?? token.TotalFiles; }
            set { totalFiles = value; }
        }

        public void CancelTransfer(CancelSource cancelSource = CancelSource.Undefined)
        {
            var handler = token.ActiveHandler;
            if (handler != null)
            {
                handler.OnComplete(new CanceledByUserError(cancelSource));
            }
        }
    }
}
