/*
 * Installs a device from an INF file under a given hardware ID through the ISetupApi wrapper, in a
 * fixed order: read the INF class, create the device info list and element, set the hardware ID,
 * run the class installer, copy the INF to the OEM store, then update drivers. Install logs any
 * failure as a warning and never throws, so callers cannot tell success from failure.
 */
using System;
using System.Runtime.InteropServices;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
	public class VirtualDeviceInstaller
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(VirtualDeviceInstaller));

		public static void Install(string infPath, string hardwareId)
		{
			try
			{
				logger.TraceFormat("Installing virtual device {0} from inf {1}", hardwareId, infPath);
				
				UnSafeInstall(infPath, hardwareId);
				
				logger.TraceFormat("Successfully installed virtual device {0}", hardwareId);
			}
			catch (SetupApi.PlugNPlayException ex)
			{
				logger.WarnFormat(
					"Failed to install virtual device {0} from inf {1}, error: {2}",
					hardwareId, infPath, ex.Message);
			}
			catch (Exception ex)
			{
				logger.WarnFormat(
					"General failure to install virtual device {0} from inf {1}, error: {2}",
					hardwareId, infPath, ex.Message);
			}
		}

		private static void UnSafeInstall(string infPath, string hardwareId)
		{
			ISetupApi setupApi = T.Self.CreateSetupApi();

			SetupApiGUID guid = new SetupApiGUID();
			string className;
			setupApi.GetInfClass(infPath, ref guid, out className);

			IntPtr devInfo = setupApi.CreateDeviceInfoList(ref guid);

			SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
			// cbSize is set to the marshalled structure size before the structure is passed to the
			// setup calls.
			deviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

			// The guid and className from GetInfClass feed the later calls, and the hardware ID is
			// set before the class installer runs.
			setupApi.CreateDeviceInfo(devInfo, className, ref guid, ref deviceInfoData);
			setupApi.SetDeviceRegistryProperty(devInfo, ref deviceInfoData, hardwareId);
			setupApi.CallClassInstaller(devInfo, ref deviceInfoData);
			setupApi.CopyToOemInf(infPath);
			setupApi.UpdateDriverForPlugAndPlayDevices(hardwareId, infPath);
		}
	}
}
