/*
 * Records a given DesktopState through its single LogState call.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
	public interface IBranchReflectorAnomalyMonitor
	{
		void LogState(DesktopState state);
	}
}
