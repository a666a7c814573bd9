/*
 * Classifies task names. IsAssignmentTask is an extension on TaskName that is true only for the
 * names listed in a fixed set.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
	public static class TaskNameUtil
	{
		/// <summary>
		/// Built once when the type is initialised; a new assignment task must be added here, or
		/// IsAssignmentTask reports false for it.
		/// </summary>
		private static readonly HashSet<TaskName> assignTasks = new HashSet<TaskName>(new List<TaskName>
		{
			TaskName.AssignBaseImage,
			TaskName.AssignAppLayer,
			TaskName.Enforce,
			TaskName.RemoveApp,
			TaskName.MigrateDownloadOnly,
			TaskName.Migration,
			TaskName.DeviceProvisioning,
			TaskName.BaseImageDownloadOnly,
			TaskName.AppLayerDownloadOnly,
			TaskName.ApplyLayers,
			TaskName.DeviceProvisioningDownloadOnly,
		});

		public static bool IsAssignmentTask(this TaskName name)
		{
			return assignTasks.Contains(name);
		}
	}
}
