/*
 * Remote storage error raised while the storage is being removed.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.Exceptions
{
    public class RemoteStorageInRemovingStateException : RemoteStorageException
    {
        public RemoteStorageInRemovingStateException(string message) : base(message)
        {
        }

        /// <summary>
        /// Uses the volume's string form as the message.
        /// </summary>
        public RemoteStorageInRemovingStateException(Volume volume):base(volume.ToString())
        {
        }

        /// <summary>
        /// Gives the type name and message only, without the stack trace of the default ToString.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", GetType(), Message);
        }
    }
}
