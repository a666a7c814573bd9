/*
 * Reports whether Windows is running in safe mode by reading an indicator value under
 * HKEY_LOCAL_MACHINE. Any nonzero DWORD means safe mode; a missing key, a missing value or any
 * exception during the read is treated as normal mode.
 */
using System;
using Microsoft.Win32;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class WindowsSafeMode
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(WindowsSafeMode));

        public static bool IsSafeMode()
        {
            try
            {
                using (var subKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, Win32Consts.SafeModeIndicatorKey, Win32Defs.RegSAM.Read))
                {
                    if (subKey == null)
                    {
                        return false;
                    }

                    NativeRegistryValue optionValue = subKey.GetValue(Win32Consts.SafeModeIndicatorValueName);
                    if (optionValue == null)
                    {
                        return false;
                    }

                    // Example: a stored 1 or 3 returns true, and 0 returns false.
                    return (NativeRegistryValue.AsDword(optionValue) != 0);
                }
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to determine safe mode: {0}", e.Message);
                return false;
            }
        }
    }
}
