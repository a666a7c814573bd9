/*
 * Keeps the DevicePath value under Microsoft\Windows\CurrentVersion correct while registry hives
 * are layered, superimposed or merged. Each of the three hooks first checks that the logical path
 * is a software hive and does nothing otherwise. Each hook then hands DevicePath to a list-aware
 * routine that splits the value on Constants.PathSeparators and writes it back as REG_EXPAND_SZ.
 * After a bi-merge, a driver store path read from the patch hive's configuration key is also
 * appended to the merged DevicePath, if that value is present.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
/// <summary>
/// An HKLM\SOFTWARE rewriter that ensures that "DevicePath" refers to the driver stores of the CHS
/// </summary>
public class DevicePathMergeShim : IOnLayerRegistryDelta, IOnSuperimposeRegistryMerge, IOnBiRegistryMerge
{
	private static readonly ILogger logger = LogFactory.GetLogger(typeof(DevicePathMergeShim));

	public void OnLayerRegistryDelta(string logicalPath, string preKeyPrefix, string postKeyPrefix)
	{
		logger.DebugFormat("OnLayerRegistryDelta (Logical Path: {0} Pre: {1} Post: {2})", logicalPath, preKeyPrefix, postKeyPrefix);
		if (!IsSoftwareHive(logicalPath))
		{
			return;
		}

		// The change between the pre and post hives is computed entry by entry on the delimited
		// list, so DevicePath is not treated as one opaque string.
		T.Self.DeltaDelimiterSeperatedValue("\\Microsoft\\Windows\\CurrentVersion", "DevicePath", preKeyPrefix, postKeyPrefix, Constants.PathSeparators, Win32Defs.RegValueType.REG_EXPAND_SZ);
	}

	public void OnSuperimposeRegistryMerge(string logicalPath, LayerSetContext layerSetContext, string patchKeyPrefix, string mergedKeyPrefix,
	IManifestCatalog manifestCatalog, ImageIdentifier imageIdentifier)
	{
		if (!IsSoftwareHive(logicalPath))
		{
			return;
		}

		// The merged prefix is passed before the patch prefix here, which is the reverse of the
		// bi-merge argument order below.
		T.Self.SuperimposeDelimiterSeperatedValue("\\Microsoft\\Windows\\CurrentVersion", "DevicePath", mergedKeyPrefix, patchKeyPrefix, Constants.PathSeparators, Win32Defs.RegValueType.REG_EXPAND_SZ);
	}

	public void OnBiRegistryMerge(string logicalPath, string originalKeyPrefix, string patchKeyPrefix, string changesetKeyPrefix, string mergedKeyPrefix, string oldKeyPrefix,
	IManifestCatalog manifestCatalog)
	{
		if (!IsSoftwareHive(logicalPath))
		{
			return;
		}

		T.Self.MergeDelimiterSeperatedValue("\\Microsoft\\Windows\\CurrentVersion", "DevicePath", originalKeyPrefix, patchKeyPrefix,
			changesetKeyPrefix, mergedKeyPrefix, oldKeyPrefix, Constants.PathSeparators, false, Win32Defs.RegValueType.REG_EXPAND_SZ);

		// This runs after the merge so that the user-defined store is added to the final merged
		// value rather than being replaced by the merge.
		AddUserDefinedDriverStoreToDevicePath(patchKeyPrefix, mergedKeyPrefix);
	}

	private static void AddUserDefinedDriverStoreToDevicePath(string newBiKeyPrefix, string mergedKeyPrefix)
	{
		using (INativeKey config = OpenConfigurationKey(newBiKeyPrefix))
		{
			// A missing configuration key is only logged as a warning; the merged DevicePath stays
			// exactly as the merge left it.
			if (config == null)
			{
				logger.Warn("Missing Configuration key");
				return;
			}

			// The value is read from the patch hive passed in as newBiKeyPrefix, not from the
			// merged hive.
			string miragedDriverStore = SafeGetValue(config, "UserDefinedDriverStore");
			if (miragedDriverStore == null)
			{
				return;
			}

			logger.TraceFormat("Found mirage driver store  `{0}`", miragedDriverStore);

			T.Self.AddToDevicePath(mergedKeyPrefix, miragedDriverStore);
		}
	}

	private static string SafeGetValue(INativeKey key, string valueName)
	{
		try
		{
			NativeRegistryValue value = key.GetValue(valueName);
			// A missing value and a value whose data is null are both treated as absent.
			if (value == null || value.data == null)
			{
				logger.Trace("No mirage driver store value, nothing to do");
				return null;
			}
			return NativeRegistryValue.AsString(value);
		}
		catch (System.ComponentModel.Win32Exception e)
		{
			// A Win32Exception while reading is logged and turned into null, so the caller simply
			// skips adding the store.
			logger.WarnFormat("Can't read configuration value {0}", e);
			return null;
		}
	}

	private static INativeKey OpenConfigurationKey(string softwareHive)
	{
		string configurationKeyPath = PathUtils.FullPath(softwareHive, "\\Ralsalia\\Mirage Desktop Service");
		return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, configurationKeyPath, Win32Defs.RegSAM.Read);
	}

	private static bool IsSoftwareHive(string path)
	{
		// The check ignores case, so "...\SOFTWARE" and "...\Software" both match, while
		// "...\software2" or a bare "software" without a leading backslash do not.
		return path.ToLowerInvariant().EndsWith("\\software");
	}
}
}
