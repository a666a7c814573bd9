using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification.Properties
{
    /// <summary>
    /// The settings the program ships with: its .config file over the built-in defaults.
    /// </summary>
    public sealed class Settings
    {
        public static readonly Settings Default = new Settings();

        public string getString(string key)
        {
            return RealConfiguration.GetConfigString(key);
        }
    }
}
