using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Cleans up device entries for which we have no INF.
    /// </summary>
    /// <remarks>
    /// It's a little known secret that entries in the system hive 
    /// don't actually refer to device drivers.  Rather entries 
    /// represent devices detected at some point in the past.  In
    /// virtual machines, there can be a substantial number of these.
    /// </remarks>
    public class InflessDeviceCleanup
    {
        private readonly HashSet<string> lowerInfNames;
        private readonly string loadedMergedSystemHive;
        private readonly CommitParameters commitParameters;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(InflessDeviceCleanup));

        /// <summary>
        /// Performs the cleanup.
        /// </summary>
        /// <param name="infNames">The inf file names from which the catalog (or driver store) was
        /// populated.</param>
        /// <param name="commitParameters">The commit parameters</param>
        public static void CleanOrphanDevices(
            IEnumerable<string> infNames,
            CommitParameters commitParameters)
        {
            new InflessDeviceCleanup(infNames, commitParameters).Go();
        }

        private InflessDeviceCleanup(IEnumerable<string> infNames, CommitParameters commitParameters)
        {
            // Lowered once here so each lookup is a single set hit.
            this.lowerInfNames = ToLower(infNames);
            this.loadedMergedSystemHive = commitParameters.LoadedMergedSystemHive;
            this.commitParameters = commitParameters;
        }

        // All this does is lower case the inf names.  The PNP API is case
        // insensitive here.
        private static HashSet<string> ToLower(IEnumerable<string> stringSet)
        {
            HashSet<string> result = new HashSet<string>();
            foreach (string each in stringSet)
            {
                result.Add(each.ToLowerInvariant());
            }
            return result;
        }

        // The business end.
        private void Go()
        {
            // With no INF names every device would look orphaned, so nothing is cleaned.
            if (lowerInfNames.Count == 0)
            {
                // Likely we haven't committed the imports yet.
                return;
            }

            T.Self.CleanAllBuses(commitParameters, this.CleanupPredicate, false, null);
        }

        // A predicate as to whether to clean.
        private bool CleanupPredicate(string serviceName, string classKeySuffix, bool isFilter, string deviceClass)
        {
            // A device without a class instance has no InfPath to check, so it is kept.
            if (classKeySuffix == null)
            {
                logger.InfoFormat("Skipping cleanup of service ({0}) without class instance (isFilter={1})", serviceName, isFilter);
                return false;
            }

            string infName = GetDriverInfPath(classKeySuffix);
            
            if (infName == null)
            {
                // Fail safe: without an InfPath, leave the device alone.
                logger.WarnFormat("Can't find InfPath for class instance {0} (service={1}), not cleaning", classKeySuffix, serviceName);
                return false;
            }

            // Cleans only devices whose INF is among the given names; the case is lowered to match
            // the set.
            return lowerInfNames.Contains(infName.ToLowerInvariant());
        }

        private string GetDriverInfPath(string classKeySuffix)
        {
            // The suffix is resolved against the merged system hive, not the live machine.
            string classKeyPath = PathUtils.FullPath(new string[]{ 
                loadedMergedSystemHive,
                @"\Control\Class", 
                classKeySuffix });

            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, classKeyPath, Win32Defs.RegSAM.Read))
            {
                return classKey == null ? 
                    null : 
                    NativeRegistryValue.AsString(classKey.GetValue("InfPath"));
            }
        }
    }
}
