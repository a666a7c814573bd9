/*
 * Copies the hideTrayIcon configuration flag into volatile configuration under
 * HideNotificationTrayIcon.
 */
namespace Ralsalia.Desktop.Service {
	public class NotifierPersistence {
		public static void UpdateNotificationPersistentConfiguration() {
			bool isTrayIconHidden = T.Self.GetConfiguration().GetConfigBool("hideTrayIcon");
			T.Self.GetVolatileConfiguration().SetBoolValue("HideNotificationTrayIcon", isTrayIconHidden);
		}
	}
}
