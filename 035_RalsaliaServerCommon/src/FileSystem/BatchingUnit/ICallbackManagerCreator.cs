
namespace Ralsalia.Server.Common.FileSystem.BatchingUnit {
	/// <summary>
	/// Represents an object which could create callback managers which are aimed at
	/// managing batch operation.
	/// </summary>
	public interface ICallbackManagerCreator {
		/// <summary>
		/// Manages multiple exist requests, in parallel.
		/// </summary>
		/// <returns></returns>
		ICallbacksManager<bool> CreateExistCallbackManager();

		/// <summary>
		/// Manages multiple read requests, in parallel.
		/// </summary>
		/// <returns></returns>
		ICallbacksManager<byte[]> CreateReadCallbackManager();

		/// <summary>
		/// Should manage multiple write requests, in parallel.
		/// </summary>
		/// <returns></returns>
		ICallbacksManager<bool> CreateWriteCallbackManager();
	}
}
