using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem {
	/// <summary>
	/// Controls the ref count of the signature-based file system.
	/// </summary>
	public interface IRefCountUpdater : IDisposable {
		/// <summary>
		/// Increments file ref count.
		/// </summary>
		/// <param name="signature"></param>
		/// <param name="context"></param>
		void IncrementRefCount(Signature signature, SisHeader.ContextHint context);

		/// <summary>
		/// Unlike IncrementRefCount, this returns whether the increment took place, so the caller
		/// can react when it did not.
		/// </summary>
		bool TryIncrementRefCount(Signature signature, SisHeader.ContextHint context);

		/// <summary>
		/// Decrements file ref count.
		/// </summary>
		/// <param name="signature"></param>
		void DecrementRefCount(Signature signature);

		/// <summary>
		/// Forces any pending ref count operations to be performed, synchronously.
		/// </summary>
		/// <param name="completionCallback"></param>
		void ForceFlush(Action completionCallback);

		/// <summary>
		/// Returns whether recovery after the last serious error succeeded, matching
		/// IDedupFileSystem.TryRecoverAfterError.
		/// </summary>
		bool TryRecoverAfterError();
	}
}
