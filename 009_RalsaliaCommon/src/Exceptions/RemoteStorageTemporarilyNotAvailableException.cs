/*
 * Remote storage error for storage that is briefly unavailable, with a bad log handle treated as
 * one such case; ToString shows only the type name and message.
 */
namespace Ralsalia.Common.Exceptions
{
    public class RemoteStorageTemporarilyNotAvailableException : RemoteStorageException
    {
        public RemoteStorageTemporarilyNotAvailableException(string message) : base(message)
        {
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", GetType(), Message);
        }
    }

    /// <summary>
    /// A subtype, so catch blocks for temporary unavailability also catch it.
    /// </summary>
    public class RemoteStorageBadLogHandleException : RemoteStorageTemporarilyNotAvailableException
    {
        public RemoteStorageBadLogHandleException(string message)
            : base(message)
        {
        }
    }
}
