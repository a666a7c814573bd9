using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
namespace Ralsalia.Server.Common.FileSystem.BatchingUnit {
	/// <summary>
	/// Represents an object which manages a parallel set of requests.
	/// </summary>
	public interface ICallbacksManager<TOperationResult> {
		/// <summary>
		/// Adds a waiting operation to the parallel operation scheduler.
		/// </summary>
		/// <param name="requests"></param>
		/// <param name="onComplete"></param>
		void AddWaitingOperation(IList<FileProperties> requests, Action<IDictionary<FileProperties, TOperationResult>> onComplete);

		/// <summary>
		/// Signals a sucessfull operation completion.
		/// </summary>
		void OnOperationComplete(IDictionary<FileProperties, TOperationResult> operationResult);

	}
}
