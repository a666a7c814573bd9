/*
 * Upgrades the base image either atomically from prepared ingredients or incrementally, with the
 * incremental form returning plugin transition results; both take a progress share in tenths and a
 * keepVolumesExcept flag.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface IFileUpdater
	{
		void AtomicUpgradeBase(IBaseImageIngredients baseImageIngredients, double progressTenths, bool keepVolumesExcept);

		void UpgradeIncrementally(UpgradeIncrementallyParms upgradeParms,
			out PluginTransitionResultBag pluginTransitionResultBag,
			double progressTenths, bool keepVolumesExcept);

		void SyncOk();
	}
}
