/*
 * Lists the commit operations, with All placed after every specific one.
 */
namespace Ralsalia.Desktop.Service
{
	public enum CommitOperation
	{
		DownloadImage,
		Restore,
		RestoreUserData,
		Rebase,
		Migration,
		SetDriverLibrary,
		LiveAppDelivery,
		All
	}
}
