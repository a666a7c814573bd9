using System;
using Ralsalia.Common.Events;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// A failure of the server's storage layer, which event loggers report as an event: the major
    /// and minor event codes, and the values the event's description shows.
    /// </summary>
    public class StorageException : Exception
    {
        public StorageException(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params object[] parameters)
            : base(string.Format("{0}/{1}: {2}", majorCode, minorCode, string.Join(", ", parameters ?? new object[0])))
        {
            MajorCode = majorCode;
            MinorCode = minorCode;
            Parameters = parameters ?? new object[0];
        }

        public ServerEventMajorCode MajorCode { get; private set; }

        public ServerEventMinorCode MinorCode { get; private set; }

        public object[] Parameters { get; private set; }
    }
}
