/*
 * IoStatus reduces the outcome of an I/O operation to one of a small fixed set of shared status
 * instances. A Win32 error code or an exception is wrapped in an action that may throw, and the
 * private GetIoStatus runs that action. It maps the type of whatever is caught to a status, and
 * returns Success when nothing is thrown. Instances compare by their code, and ToString gives the
 * code's name.
 */
using System;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Common.FileSystem
{
	public class IoStatus : IEquatable<IoStatus>
	{
		/// <summary>
		/// Only Success and IoError have explicit values; the later members follow on from 1 as 2
		/// through 7.
		/// </summary>
		private enum Code
		{
			Success = 0,
			IoError = 1,
			RemoteStorageTemporarilyNotAvailable,
			Failure,
			DiskFull,
			VssFailure,
			TryLater,
			IncompleteWrite
		}

		private readonly Code code;

		private static readonly IoStatus success = new IoStatus (Code.Success);

		private static readonly IoStatus failure = new IoStatus (Code.Failure);

		private static readonly IoStatus ioError = new IoStatus (Code.IoError);

		private static readonly IoStatus remoteStorageTemporarilyNotAvailable = new IoStatus (Code.RemoteStorageTemporarilyNotAvailable);

		private static readonly IoStatus diskFull = new IoStatus (Code.DiskFull);

		private static readonly IoStatus vssFailure = new IoStatus (Code.VssFailure);

		private static readonly IoStatus tryLater = new IoStatus (Code.TryLater);

		private static readonly IoStatus incomepleteWrite = new IoStatus (Code.IncompleteWrite);

		public static IoStatus Success
		{
			get
			{
				return success;
			}
		}

		public static IoStatus Failure
		{
			get
			{
				return failure;
			}
		}

		public static IoStatus IoError
		{
			get
			{
				return ioError;
			}
		}

		public static IoStatus RemoteStorageTemporarilyNotAvailable
		{
			get
			{
				return remoteStorageTemporarilyNotAvailable;
			}
		}

		public static IoStatus DiskFull
		{
			get
			{
				return diskFull;
			}
		}

		public static IoStatus VssFailure
		{
			get
			{
				return vssFailure;
			}
		}

		public static IoStatus TryLater
		{
			get
			{
				return tryLater;
			}
		}


		public static IoStatus IncompleteWrite
		{
			get
			{
				return incomepleteWrite;
			}
		}

		/// <summary>
		/// The constructor is private, so callers can only get the static instances.
		/// </summary>
		private IoStatus(Code code)
		{
			this.code = code;
		}

		public static IoStatus GetIoStatus(int errorCode)
		{
			return GetIoStatus(() => ThrowException(errorCode));
		}

		public static IoStatus GetIoStatus(Exception exception)
		{
			return GetIoStatus(() =>
				{
					// A null exception throws nothing, so it maps to Success.
					if (exception != null) throw exception;
				});
		}

		private static IoStatus GetIoStatus(Action exceptionThrower)
		{
			// The specific exception types come before the general IOException clause, so if
			// either derives from it, it still gets its own status.
			try
			{
				exceptionThrower();
			}
			catch (RemoteStorageTemporarilyNotAvailableException)
			{
				return RemoteStorageTemporarilyNotAvailable;
			}
			catch (NotEnoughDiskSpaceException)
			{
				return DiskFull;
			}
			catch (System.IO.IOException)
			{
				return IoError;
			}
			catch (UnauthorizedAccessException)
			{
				// Access denied counts as an I/O error, not a general failure.
				return IoError;
			}
			catch (Exception)
			{
				// Any other exception type becomes Failure.
				return Failure;
			}

			return Success;
		}

		private static void ThrowException(int errorCode)
		{
			Win32Error.ThrowProperIo(errorCode);
		}

		public bool IsSuccess
		{
			get
			{
				return code == Code.Success;
			}
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			IoStatus other = obj as IoStatus;
			if (other == null)
			{
				return false;
			}

			return Equals(other);
		}

		public override int GetHashCode()
		{
			return code.GetHashCode();
		}

		public bool Equals(IoStatus other)
		{
			if (other == null)
			{
				return false;
			}

			return code == other.code;
		}

		public override string ToString()
		{
			return code.ToString();
		}

		public static bool operator ==(IoStatus left, IoStatus right)
		{
			// The static object.Equals returns true when both sides are null and false when only
			// one is. Otherwise it calls the Equals override.
			return Equals(left, right);
		}

		public static bool operator !=(IoStatus left, IoStatus right)
		{
			return !Equals(left, right);
		}
	}
}
