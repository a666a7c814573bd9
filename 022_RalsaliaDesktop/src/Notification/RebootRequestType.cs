/*
 * Values start at 1, so a zero left in an uninitialized field matches no named reason.
 */
namespace Ralsalia.Desktop.Notification
{
	public enum RebootRequestType
	{
		Promotion = 1,
		AdministratorForced = 2,
		DownloadImage = 3,
		Restore = 4,
		RestoreUserData = 5,
		Migration = 6,
		NeedSystemBoot = 7,
		WindowsUpdate = 8,
		DriverLibrary = 9,
		Provisioning = 10,
		VssFixBoot = 11,
	}
}
