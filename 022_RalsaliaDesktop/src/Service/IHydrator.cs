#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IHydrator
	{
		/// <summary>
		/// Hydrate regardless of volume
		/// </summary>
		void Hydrate(uint id);

		/// <summary>
		/// Hydrate only paths in a matching (or not) volume
		/// </summary>
		/// <param name="id"></param>
		/// <param name="volumeDevice"></param>
		/// <param name="excluding"></param>
		void Hydrate(uint id, string volumeDevice, bool excluding);

		/// <summary>
		/// Checks state after hydration.
		/// </summary>
		void SyncOk();
	}
}
