using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
	public static class TaskNameUtil
	{
		/// <summary>
		/// Tasks listed here count as assignment tasks. Any new task of that kind must be added, or
		/// IsAssignmentTask reports false for it.
		/// </summary>
		private static readonly HashSet<TaskName> assignTasks = new HashSet<TaskName>(new List<TaskName>
		{
			TaskName.UploadDesktopCommit,
			TaskName.WorkFolderCommitDesktop,
			TaskName.WorkFolderCommitFullenforce,
			TaskName.WorkFolderCommitComputepartconfig,
			TaskName.WorkFolderCommitCompleteserverconfig,
			TaskName.WorkFolderCommitUploadchanges,
			TaskName.WorkFolderCommitDone,
			TaskName.BackupData,
			TaskName.TestBackupData,
			TaskName.SetTransactionPointer,
			TaskName.ExtractWorkVolume,
		});

		public static bool IsAssignmentTask(TaskName name)
		{
			return assignTasks.Contains(name);
		}
	}
}
