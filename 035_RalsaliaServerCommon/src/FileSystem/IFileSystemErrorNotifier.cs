namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// Represents an object which publishes FS error notifications.
	/// </summary>
	public interface IFileSystemErrorNotifier {
		/// <summary>
		/// Gets invoked whenever an unhandled error occurs in a file system.
		/// </summary>
		void OnError();
	}
}
