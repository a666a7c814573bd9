/*
 * Runs file system work through a wrapper, either as a plain action or as a function returning a
 * value.
 */
using log4net;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Volumes;
using System;

namespace Ralsalia.Server.Common.FileSystem.OperationsWrapper {
	public interface IFileSystemOperationsWrapper {
		void Wrap(Action action);
		T Wrap<T>(Func<T> action);

		/// <summary>
		/// Kept separate from Wrap so implementations can handle forced runs differently.
		/// </summary>
		void WrapForceRun(Action action);
	}
}
