/*
 * Caches Windows and Office license status collected through T.Self, and collects it again on
 * every call when the container's ServerCvd.Reference is set or the RunningAsCocatoCaptureTool
 * setting is true. Without a lock, concurrent first calls may each collect, and the last write
 * stays.
 */
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using WUApiLib;
using log4net;
using log4net.Config;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
	public class LicenseBoard : ILicenseBoard
	{
		/// <summary>
		/// Null means not yet collected; volatile makes a stored value visible across threads.
		/// </summary>
		volatile WindowsLicenseStatus cachedWindowsLicenseStatus = null;
		volatile OfficeLicenseStatus[] cachedOfficeLicenseStatus = null;

		public OfficeLicenseStatus[] GetOfficeLicenseStatus()
		{
			if (OfficeCacheNotInitialized() || DontCache())
			{
				// If the collector returns null, the cache stays uninitialized and the next call
				// collects again.
				cachedOfficeLicenseStatus = T.Self.CollectOfficeLicenseStatus();
			}
			    
			return cachedOfficeLicenseStatus;
		}

		public WindowsLicenseStatus GetWindowsLicenseStatus()
		{
			if (WindowsCacheNotInitialized() || DontCache())
			{
				cachedWindowsLicenseStatus = T.Self.CollectWindowsLicenseStatus();
			}

			return cachedWindowsLicenseStatus;
		}

		private bool OfficeCacheNotInitialized()
		{
			return (null == cachedOfficeLicenseStatus);
		}

		private bool WindowsCacheNotInitialized()
		{
			return (null == cachedWindowsLicenseStatus);
		}

		private bool DontCache()
		{
			return T.Self.GetContainer().ServerCvd.Reference || T.Self.GetConfiguration().GetConfigBool("RunningAsCocatoCaptureTool");
		}
	}
}
