/*
 * Holds a settable flag for loading the I/O manager, plus a close call.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IKernel
	{
		bool CanLoadIoManager { get; set; }

		void Close();
	}
}
