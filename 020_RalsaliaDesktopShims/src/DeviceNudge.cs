using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
/// <summary>
/// A shim that taps devices
/// </summary>
public class DeviceNudge
{
	private static readonly ILogger logger = LogFactory.GetLogger(typeof(DeviceNudge));

	/// <summary>
	/// Cleans up a failed install of a device
	/// </summary>
	/// <param name="keyPath">The ENUM path of a device</param>
	public static void CleanFailedInstall(string keyPath)
	{
		// The key is opened with full access because ConfigFlags may be rewritten below.
		using (INativeKey deviceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
		{
			NativeRegistryValue configFlagsValue = deviceKey.GetValue("ConfigFlags");
			// A device without ConfigFlags has no install state to clear.
			if (configFlagsValue == null)
			{
				return;
			}

			uint oldConfigFlags = NativeRegistryValue.AsDword(configFlagsValue);

			// Devices not flagged as a failed install are left untouched, so the value is only
			// rewritten when it changes.
			if ((oldConfigFlags & Constants.CONFIGFLAG_FAILEDINSTALL) == 0)
			{
				return;
			}

			// Only the failed-install bit is cleared; every other flag keeps its value.
			uint newConfigFlags = unchecked(oldConfigFlags & ~Constants.CONFIGFLAG_FAILEDINSTALL);

			logger.InfoFormat("Cleaning failed install for {0}, old ConfigFlags {1} new ConfigFlags {2}", keyPath, oldConfigFlags, newConfigFlags);

			deviceKey.SetValue(NativeRegistryValue.FromDword("ConfigFlags", newConfigFlags));
		}
	}
}
}
