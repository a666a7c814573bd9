/*
 * Removes a device's registry traces under HKEY_LOCAL_MACHINE. CleanDevice deletes the device's
 * enum key first and then cleans the device database. If a database suffix is given, its key under
 * Control\Class is deleted. If a service name is also given and the suffix starts with one fixed
 * class GUID, each Control\Video entry whose Video subkey names that service is deleted too. Every
 * deletion is logged and goes through NukeRegistryKey.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{

/// <summary>
/// A shim that cleans the device from orphaned info on the device
/// </summary>
public class DeviceCleanup
{
	private static readonly ILogger logger = LogFactory.GetLogger(typeof(DeviceCleanup));

	/// <summary>
	/// CleansUp a device
	/// </summary>
	/// <param name="loadedSystemPrefix">The LoadedMergedSystemHive of the commit parameters</param>
	/// <param name="fullEnumPath">The device's full enum path (prefix + suffix)</param>
	/// <param name="deviceDbSuffix">IShimContext.DeviceDbSuffix</param>
	/// <param name="serviceName">IShimContext.ServiceName</param>
	public static void CleanDevice(string loadedSystemPrefix, string fullEnumPath, string deviceDbSuffix, string serviceName)
	{
		logger.InfoFormat("CleanDevice Enum:{0} DeviceDB:{1} Service:{2}", fullEnumPath, deviceDbSuffix, serviceName);
		// The enum key is deleted unconditionally; whether the database and video steps run
		// depends only on which optional arguments are null.
		CleanEnum(fullEnumPath);
		CleanDeviceDatabase(loadedSystemPrefix, deviceDbSuffix, serviceName);
	}

    private static void CleanDeviceDatabase(string loadedSystemPrefix, string deviceDbSuffix, string serviceName)
    {
		// A null suffix means there is no class key to delete. The video scan is skipped as well,
		// even when serviceName is set.
		if (deviceDbSuffix == null)
		{
			return;
		}

		// The class key path is built under the loaded system prefix: Control\Class followed by
		// the suffix.
		string deviceDatabasePath = PathUtils.FullPath(loadedSystemPrefix, "\\Control\\Class", deviceDbSuffix);
		NukeRegistryKey(deviceDatabasePath);
		// Without a service name there is nothing to match Control\Video entries against, so only
		// the class key is removed.
		if (serviceName == null)
		{
			return;
		}

		// The check is ordinal prefix matching and case-sensitive, so the same GUID written in
		// lowercase does not start the video scan.
		if (deviceDbSuffix.StartsWith("{4D36E968-E325-11CE-BFC1-08002BE10318}"))
		{
			CleanVideo(loadedSystemPrefix, serviceName);
		}
	}

	private static void CleanEnum(string fullEnumPath)
	{
		NukeRegistryKey(fullEnumPath);
	}

	private static void CleanVideo(string loadedSystemPrefix, string serviceToClean)
	{
		string videoPath = PathUtils.FullPath(loadedSystemPrefix, "\\Control\\Video");
		// A null key means Control\Video could not be opened; the method then deletes nothing.
		using (INativeKey videoKey = TryOpenSubKey(videoPath))
		{
			if (videoKey == null)
			{
				return;
			}

			foreach (string guidString in videoKey.GetSubKeyNames())
			{
				string guidPath = PathUtils.FullPath(videoPath, guidString);
				LookForVideoVideo(guidPath, serviceToClean);
			}
		}
	}

	private static void LookForVideoVideo(string guidPath, string serviceToClean)
	{
		string serviceName = LookForVideoVideoService(guidPath);
		if (serviceName == null)
		{
			return;
		}

		// The match ignores case, so "Foo" matches "foo". On a match, the whole GUID entry is
		// deleted, not just its Video subkey.
		if (serviceName.ToLowerInvariant() != serviceToClean.ToLowerInvariant())
		{
			return;
		}

		NukeRegistryKey(guidPath);
	}

	private static string LookForVideoVideoService(string guidPath)
	{
		string videoPath = PathUtils.FullPath(guidPath, "Video");
		using (INativeKey videoKey = TryOpenSubKey(videoPath))
		{
			if (videoKey == null)
			{
				return null;
			}

			NativeRegistryValue serviceValue = videoKey.GetValue("Service");

			return NativeRegistryValue.AsString(serviceValue);
		}
	}

	private static INativeKey TryOpenSubKey(string path)
	{
		// Opens the key for reading only; every caller treats a null result as a missing key.
		return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read);
	}

	private static void NukeRegistryKey(string path)
	{
		logger.InfoFormat("NukeRegistryKey {0}", path);
		T.Self.NukeRegistryKey(path);
	}
}

}
