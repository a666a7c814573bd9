namespace Ralsalia.Server.Common.Stores
{
	using Ralsalia.Common.SerializedObjects;
	using Ralsalia.Server.Common.Entities;

	/// <summary>
	/// Import runs as a session. StartImport yields a session id, OpenFile sends a file's first
	/// chunk and yields a file id, and TransferFileData sends further chunks of that file. isLast
	/// marks the final chunk, so a single OpenFile call can carry a whole file. FinishImport or
	/// Cancel ends the session. Lookup matches an imported USMT either to an OS version or to a
	/// device, CVD and base image together.
	/// </summary>
	public interface IUsmtStore
	{
		/// <summary>
		/// Starts the import of USMT.
		/// </summary>
		/// <returns>
		/// the session id
		/// </returns>
		int StartImport();

		/// <summary>
		/// Opens the file to be imported.
		/// </summary>
		/// <param name="sessionId">The session id.</param>
		/// <param name="path">The path.</param>
		/// <param name="data">The initial data.</param>
		/// <param name="isLast">if set to <c>true</c> [is last].</param>
		/// <returns>
		/// the file id
		/// </returns>
		int OpenFile(int sessionId, string path, byte[] data, bool isLast);

		/// <summary>
		/// Transfers the file data.
		/// </summary>
		/// <param name="sessionId">The session id.</param>
		/// <param name="fileId">The file id.</param>
		/// <param name="data">The data.</param>
		/// <param name="isLast">if set to <c>true</c> [is last].</param>
		void TransferFileData(int sessionId, int fileId, byte[] data, bool isLast);

		/// <summary>
		/// Finishes the import.
		/// </summary>
		/// <param name="sessionId">The session id.</param>
		void FinishImport(int sessionId);

		/// <summary>
		/// Cancels the import by the specified session id.
		/// </summary>
		/// <param name="sessionId">The session id.</param>
		void Cancel(int sessionId);

		/// <summary>
		/// Anies the usmt available.
		/// </summary>
		/// <returns></returns>
		bool AnyUsmtAvailable();

		/// <summary>
		/// Determines whether [is usmt available] [the specified os version].
		/// </summary>
		/// <param name="osVersion">The os version.</param>
		/// <returns></returns>
		bool IsUsmtAvailable(OSVersion osVersion);

		/// <summary>
		/// Gets the matching usmt.
		/// </summary>
		/// <param name="osVersion">The os version.</param>
		/// <returns></returns>
		UsmtStoreObject GetMatchingUsmt(OSVersion osVersion);

		/// <summary>
		/// Gets the matching usmt for the specified args.
		/// </summary>
		/// <param name="device">The device.</param>
		/// <param name="cvd">The cvd.</param>
		/// <param name="baseImage">The base image.</param>
		/// <returns></returns>
		UsmtStoreObject GetMatchingUsmt(Container device, Pvd cvd, BaseImage baseImage);

		/// <summary>
		/// Determines whether [is usmt import session alive].
		/// </summary>
		/// <returns></returns>
		bool IsUsmtImportSessionAlive();
	}
}
