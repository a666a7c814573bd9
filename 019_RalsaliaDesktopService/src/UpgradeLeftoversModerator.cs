using System;
using System.IO;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Deletes what earlier self-upgrades left in the temp folder: the downloaded bundles
    /// ("*_MirageBundle.exe", see Promotion) and the logs written beside them.
    /// </summary>
    public static class UpgradeLeftoversModerator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UpgradeLeftoversModerator));

        public static void DeleteSuperflousUpgradeLogs()
        {
            DeleteAll("*_MirageBundle*.log");
        }

        public static void DeleteSuperflousUpgradeBundles()
        {
            DeleteAll("*_MirageBundle.exe");
        }

        private static void DeleteAll(string pattern)
        {
            foreach (var path in Directory.GetFiles(Path.GetTempPath(), pattern))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    logger.WarnFormat("Cannot delete upgrade leftover {0}: {1}", path, e.Message);
                }
            }
        }
    }
}
