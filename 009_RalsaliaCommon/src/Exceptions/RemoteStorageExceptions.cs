/*
 * Exceptions for remote storage failures, all rooted in the abstract RemoteStorageException so
 * that one catch covers them. The unmounted branch uses the volume's text as its message, and its
 * subclasses reuse that constructor and ToString unchanged.
 */
using System;
using System.Globalization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.Exceptions
{
    public abstract class RemoteStorageException:Exception
    {
        protected RemoteStorageException(string message)
            :base(message)
        {
        }
    }

    public class RemoteStorageUnmountedException:RemoteStorageException
    {

        /// <summary>
        /// volume.ToString() runs before the base constructor, so a null volume throws
        /// NullReferenceException here.
        /// </summary>
        public RemoteStorageUnmountedException(Volume volume)
            :base(volume.ToString())
        {
        }
        /// <summary>
        /// Returns only the runtime type and the message, such as
        /// "Ralsalia.Common.Exceptions.RemoteStorageMalfunctionedException: " followed by the
        /// volume text, with no stack trace or inner exception.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", GetType(), Message);
        }
    }

    public class RemoteStorageUnmountedByUserException:RemoteStorageUnmountedException
    {
        public RemoteStorageUnmountedByUserException(Volume volume)
            : base(volume)
        {
        }
    }

    public class RemoteStorageMalfunctionedException:RemoteStorageUnmountedException
    {
        public RemoteStorageMalfunctionedException(Volume volume)
            : base(volume)
        {
        }
    }

    public class RemoteStorageInventoryException : RemoteStorageException
    {
        public RemoteStorageInventoryException() : base("Cannot read inventory")
        {
        }
    }

    public class RemoteStorageCvdObjectException : RemoteStorageException
    {
        public RemoteStorageCvdObjectException()
            : base("Cannot read CvdObject")
        {
        }
    }
}
