/*
 * Before a commit, copies the Start value of the local machine's intelppm service (under
 * System\CurrentControlSet\Services) into the same service key of the merged system hive. If the
 * merged hive lacks that key, nothing is written. If the local key or its Start value is missing,
 * ServiceDisabledStart (4) is written instead.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class IntelPpmShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (IntelPpmShim));

        /// <summary>
        /// 4 is the disabled start type in the Windows Services registry convention.
        /// </summary>
        private const uint ServiceDisabledStart = 4;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            using (INativeKey ppmKey = OpenPpmKey(commitParameters.LoadedMergedSystemHive, Win32Defs.RegSAM.AllAccess))
            {
                if (ppmKey == null)
                {
                    logger.Debug("No IntelPpm in target, skipping.");
                    return;
                }

                uint startValue = GetIntelPpmStartValue();
                // Overwrites any Start value already in the target, written as a DWORD.
                ppmKey.SetValue(NativeRegistryValue.FromDword("Start", startValue));
            }
        }

        private static uint GetIntelPpmStartValue()
        {
            // Opened read-only, so the local registry is never changed by this shim.
            using (INativeKey localPpmKey = OpenPpmKey(@"System\CurrentControlSet", Win32Defs.RegSAM.Read))
            {
                if (localPpmKey == null)
                {
                    logger.Debug("No IntelPpm on local machine, assuming disabled");
                    return ServiceDisabledStart;
                }
                NativeRegistryValue startValue = localPpmKey.GetValue("Start");
                if (startValue == null)
                {
                    return ServiceDisabledStart;
                }
                return NativeRegistryValue.AsDword(startValue);
            }
        }

        private static INativeKey OpenPpmKey(string prefix, Win32Defs.RegSAM access)
        {
            // Example: prefix System\CurrentControlSet gives
            // System\CurrentControlSet\Services\intelppm, opened under HKEY_LOCAL_MACHINE just as
            // the merged hive prefix is.
            string ppmKey = PathUtils.FullPath(prefix, @"\Services", @"intelppm");
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, ppmKey, access);
        }
    }
}
