/*
 * Pairs a future file-system name with a flag for doing nothing.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IIntent
	{
		IFileSystemName FutureName { get; }

		bool IsNoOp { get; }
	}
}
