using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Explorer
{
	public partial class ExplorerValidator
	{
		/// <summary>
		/// The tasks that take a CVD away from under the explorer: moving and removing it.
		/// </summary>
		private static WorkTasks[] GetAllCvdRelatedTasks()
		{
			return new[] { WorkTasks.MoveCvdTask, WorkTasks.RemoveCvdTask };
		}
	}
}
