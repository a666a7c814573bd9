/*
 * Creates and prunes archives according to up to four retention layers read from configuration.
 * GetArchiveFrequencyConfig turns the enabled layers into an ArchiveFrequencyConfig.
 * ShouldCreateNewArchive compares a candidate with the newest archive using the first layer's
 * duration. ProcessArchiveList fills the layers in order and marks the archives that fit nowhere,
 * or sit too close together, for removal. Setting names and defaults are found once by reflection;
 * values are re-read from configuration on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public class ArchiveManager : IArchiveManager
    {
        /// <summary>
        /// These are the special values of DurationSec: 0 turns a layer off, and -1 archives every
        /// candidate. Only the first layer may use -1; later layers with -1 make the config
        /// builders throw.
        /// </summary>
        public const int NeverArchive = 0;
        public const int AlwaysArchive = -1;

        /// <summary>
        /// The lookup tables have one extra slot, so layer numbers 1 to 4 index them directly and
        /// slot 0 stays unused.
        /// </summary>
        private const int MaxArchiveLayers = 4;

        private readonly IConfigEnvironment configEnvironment;
        private static readonly ILogger logger;

        private static readonly string[] durationConfigNames;
        private static readonly long[] durationDefaultValues;

        private static readonly string[] maxSnapshotsConfigNames;
        private static readonly int[] maxSnapshotsDefaultValues;

        static ArchiveManager()
        {
            logger = LogFactory.GetLogger(typeof(ArchiveManager));

            durationConfigNames = new string[MaxArchiveLayers + 1];
            durationDefaultValues = new long[MaxArchiveLayers + 1];

            maxSnapshotsConfigNames = new string[MaxArchiveLayers + 1];
            maxSnapshotsDefaultValues = new int[MaxArchiveLayers + 1];

            Type configParameterType = typeof(ConfigParameter);
            Type constantsType = typeof(Constants);

            // Each name, such as ArchiveDurationLayer3, must exist as a public static field on
            // ConfigParameter or Constants with exactly the cast type (string, long or int).
            // Otherwise GetField returns null or the unboxing cast fails, the type initializer
            // throws, and the class becomes unusable.
            for (int k = 1; k <= MaxArchiveLayers; k++)
            {
                durationConfigNames[k] = (string)configParameterType
                    .GetField(String.Format("ArchiveDurationLayer{0}", k))
                    .GetValue(null);
                durationDefaultValues[k] = (long)constantsType
                    .GetField(String.Format("DefaultServerArchiveDurationInSecLayer{0}", k))
                    .GetValue(null);

                maxSnapshotsConfigNames[k] = (string)configParameterType
                    .GetField(String.Format("ArchiveMaxSnapshotsLayer{0}", k))
                    .GetValue(null);
                maxSnapshotsDefaultValues[k] = (int)constantsType
                    .GetField(String.Format("DefaultServerMaxArchivesLayer{0}", k))
                    .GetValue(null);
            }
        }

        public ArchiveManager(IConfigEnvironment configEnvironment)
        {
            this.configEnvironment = configEnvironment;
        }

        /// <summary>
        /// Returns false when data protection is off or no layers are configured. Otherwise the
        /// decision uses only the first layer's duration.
        /// </summary>
        public bool ShouldCreateNewArchive(ArchiveLocationInfo archiveLocationInfo, IList<ArchiveLocationInfo> archives,
                                           ArchiveFrequencyConfig archiveConfig)
        {
            if (IsConfiguredToNeverArchive(archiveConfig))
            {
                logger.TraceFormat("Not creating a new archive ({0}), since configuration indicates never to archive, config={1}",
                                   archiveLocationInfo, archiveConfig);
                return false;
            }

            ArchiveFrequencyConfigEntry entry = archiveConfig.ArchiveFrequencyConfigEntries[0];
            return ShouldCreateNewArchive(archiveLocationInfo, archives, entry.DurationSec);
        }

        /// <summary>
        /// Returns the archives to delete. The list is read newest first, with entry i+1 being the
        /// archive taken before entry i. Each kept archive counts toward the current layer until
        /// that layer's MaxSnapshots is reached, and then counting moves on to the next layer.
        /// </summary>
        public ArchiveListProcessingResult ProcessArchiveList(IList<ArchiveLocationInfo> archives, ArchiveFrequencyConfig archiveConfig)
        {
            if (IsConfiguredToNeverArchive(archiveConfig))
            {
                logger.TraceFormat("Removing all archives, since configuration indicates never to archive, config={0}", archiveConfig);
                return HandleNeverArchiveConfig(archives);
            }

            ArchiveListProcessingResult result = new ArchiveListProcessingResult();

            // Works on a copy, so RemoveAt below never touches the caller's list.
            archives = new List<ArchiveLocationInfo>(archives);
            ArchiveFrequencyConfigEntry currentArchiveFrequencyConfig = archiveConfig.ArchiveFrequencyConfigEntries[0];

            uint currentSnapshotRun = 0;
            int i = 0;
            while (0 <= i && i <= archives.Count - 1)
            {
                ArchiveLocationInfo lastArchivedVersion = archives[i];
                // The gap is measured to the next-older archive. The oldest entry is compared with
                // MinValue, so its gap is huge and it is never removed for spacing.
                DateTime previousArchiveTime = i <= archives.Count - 2 ? archives[i + 1].ArchiveInfo.ArchiveTime : DateTime.MinValue;

                // This is a loop rather than an if, so layers with MaxSnapshots 0 are skipped.
                // Past the last layer the entry becomes null, and every later archive is removed.
                while (currentArchiveFrequencyConfig != null && currentSnapshotRun >= currentArchiveFrequencyConfig.MaxSnapshots)
                {
                    currentSnapshotRun -= currentArchiveFrequencyConfig.MaxSnapshots;
                    currentArchiveFrequencyConfig = GetNextArchiveFrequencyConfig(archiveConfig.ArchiveFrequencyConfigEntries, currentArchiveFrequencyConfig);
                }

                if (ShouldRemoveArchive(lastArchivedVersion, previousArchiveTime, currentArchiveFrequencyConfig, archiveConfig))
                {
                    result.ArchivesToRemove.Add(lastArchivedVersion);
                    archives.RemoveAt(i);
                    // A removal changes the gaps, so the scan restarts from the newest archive in
                    // the first layer. Example: layers {3600 s, 2, not enforced} and {86400 s, 1,
                    // enforced}, with times 10:00, 09:00, 08:00 and 07:30. The first two archives
                    // fill layer one; 08:00 enters layer two with a 30-minute gap and is removed.
                    // The rescan then keeps 10:00, 09:00 and 07:30.
                    currentArchiveFrequencyConfig = archiveConfig.ArchiveFrequencyConfigEntries[0];
                    currentSnapshotRun = 0;
                    i = 0;
                }
                else
                {
                    ++currentSnapshotRun;
                    ++i;
                }
            }

            return result;
        }

        private bool IsConfiguredToNeverArchive(ArchiveFrequencyConfig archiveConfig)
        {
            // dataProtectionEnabled counts as true when unset. Turning it off, or having no
            // layers, blocks new archives and makes every existing one removable.
            return !configEnvironment.GetConfigBool("dataProtectionEnabled", true) || archiveConfig.ArchiveFrequencyConfigEntries.Count == 0;
        }

        private static ArchiveListProcessingResult HandleNeverArchiveConfig(IEnumerable<ArchiveLocationInfo> archives)
        {
            ArchiveListProcessingResult result = new ArchiveListProcessingResult();
            foreach (ArchiveLocationInfo archive in archives)
            {
                result.ArchivesToRemove.Add(archive);
            }
            return result;
        }

        /// <summary>
        /// Example: with durationSec 3600, a newest archive at 09:00 and a candidate at 09:45, the
        /// 45-minute span is under an hour, so nothing is created. A candidate at exactly 10:00 is
        /// archived, because the test is &gt;=.
        /// </summary>
        private static bool ShouldCreateNewArchive(ArchiveLocationInfo archiveLocationInfo, IList<ArchiveLocationInfo> archives, long durationSec)
        {
            if (durationSec == NeverArchive)
            {
                logger.TraceFormat("Not creating a new archive ({0}), since configuration indicates never to archive", archiveLocationInfo);
                return false;
            }
            if (durationSec == AlwaysArchive)
            {
                logger.TraceFormat("Creating a new archive ({0}), since configuration indicates always to archive", archiveLocationInfo);
                return true;
            }

            // archives[0] is taken as the newest archive. With no archives, MinValue makes the
            // span reach back to year 1, and the log prints "infinite".
            DateTime previousArchiveTime = archives.Count >= 1 ? archives[0].ArchiveInfo.ArchiveTime : DateTime.MinValue;
            TimeSpan archiveDuration = archiveLocationInfo.ArchiveInfo.ArchiveTime - previousArchiveTime;
            bool result = archiveDuration >= TimeSpan.FromSeconds(durationSec);
            if (result)
            {
                logger.TraceFormat("Creating a new archive ({0}), time-span is {1}, and configured duration is {2}",
                                   archiveLocationInfo, archives.Count >= 1 ? StringUtils.FormatNumber((long)archiveDuration.TotalSeconds) : "infinite", durationSec);
            }
            else
            {
                logger.TraceFormat("Not creating a new archive ({0}), since time-span is {1}, and configured duration is {2}",
                                   archiveLocationInfo, archives.Count >= 1 ? StringUtils.FormatNumber((long)archiveDuration.TotalSeconds) : "infinite", durationSec);
            }
            return result;
        }

        private static bool ShouldRemoveArchive(ArchiveLocationInfo lastArchivedVersion, DateTime previousArchiveTime,
                                                ArchiveFrequencyConfigEntry archiveFrequencyConfig, ArchiveFrequencyConfig archiveConfig)
        {
            // Null means the walk has passed every layer's capacity. A layer with duration 0 keeps
            // nothing.
            if (archiveFrequencyConfig == null)
            {
                logger.TraceFormat("Removing archive ({0}), since max-snapshots has reached, config={1}", lastArchivedVersion, archiveConfig);
                return true;
            }

            if (archiveFrequencyConfig.DurationSec == NeverArchive)
            {
                logger.TraceFormat("Removing archive ({0}), since configuration indicates never to archive, config={1}", lastArchivedVersion, archiveConfig);
                return true;
            }

            // Without EnforceFrequency, an archive inside an active layer is kept whatever its
            // spacing. With it, a gap shorter than the layer's duration removes the archive.
            if (archiveFrequencyConfig.EnforceFrequency)
            {
                TimeSpan toArchive = lastArchivedVersion.ArchiveInfo.ArchiveTime - previousArchiveTime;

                bool result = toArchive < TimeSpan.FromSeconds(archiveFrequencyConfig.DurationSec);
                if (result)
                {
                    logger.TraceFormat("Removing archive ({0}), time-span is {1}, and configured duration is {2}, config={3}",
                                       lastArchivedVersion, StringUtils.FormatNumber((long)toArchive.TotalSeconds), archiveFrequencyConfig.DurationSec, archiveConfig);
                }
                else
                {
                    logger.TraceFormat("Not removing archive ({0}), since time-span is {1}, and configured duration is {2}, config={3}",
                                       lastArchivedVersion, StringUtils.FormatNumber((long)toArchive.TotalSeconds), archiveFrequencyConfig.DurationSec, archiveConfig);
                }
                return result;
            }

            return false;
        }

        /// <summary>
        /// Sums MaxSnapshots over the active layers (duration not 0 and count not 0). Example:
        /// {3600, 24}, {86400, 7}, {0, 5}, {604800, 0} give 31. If layer one is -1, only its count
        /// is returned and the later layers are not checked.
        /// </summary>
        public uint GetMaxArchives()
        {
            uint result = 0;

            ArchiveFrequencyConfigEntry layer1Config = GetArchiveConfigEntryForFrequency(1);
            if (layer1Config.DurationSec == AlwaysArchive)
            {
                result += layer1Config.MaxSnapshots;
                return result;
            }
            if (layer1Config.DurationSec != NeverArchive && layer1Config.MaxSnapshots != 0)
            {
                result += layer1Config.MaxSnapshots;
            }

            for (int layerNum = 2; layerNum <= MaxArchiveLayers; ++layerNum)
            {
                ArchiveFrequencyConfigEntry entry = GetArchiveConfigEntryForFrequency(layerNum);
                if (entry.DurationSec == AlwaysArchive)
                {
                    throw new ArgumentException(String.Format("Archive configuration is not valid for layer {0}", layerNum));
                }
                if (entry.DurationSec != NeverArchive && entry.MaxSnapshots != 0)
                {
                    result += entry.MaxSnapshots;
                }
            }

            return result;
        }

        /// <summary>
        /// Same sum over an already built list, taken by position rather than by layer number. The
        /// list must not be empty, because index 0 is read unguarded.
        /// </summary>
        public static uint GetMaxArchives(IList<ArchiveFrequencyConfigEntry> archiveSettings)
        {
            uint result = 0;

            ArchiveFrequencyConfigEntry layer1Config = archiveSettings[0];
            if (layer1Config.DurationSec == AlwaysArchive)
            {
                result += layer1Config.MaxSnapshots;
                return result;
            }
            if (layer1Config.DurationSec != NeverArchive && layer1Config.MaxSnapshots != 0)
            {
                result += layer1Config.MaxSnapshots;
            }

            for (int i = 1; i < archiveSettings.Count; i++)
            {
                ArchiveFrequencyConfigEntry entry = archiveSettings[i];
                if (entry.DurationSec == AlwaysArchive)
                {
                    throw new ArgumentException(String.Format("Archive configuration is not valid for layer {0}", i));
                }
                if (entry.DurationSec != NeverArchive && entry.MaxSnapshots != 0)
                {
                    result += entry.MaxSnapshots;
                }
            }

            return result;
        }

        /// <summary>
        /// Disabled layers are dropped, so list positions need not match layer numbers, and
        /// MaxArchives equals GetMaxArchives for the same settings. If layer one is -1, it becomes
        /// the only entry, and pruning keeps its MaxSnapshots newest archives.
        /// </summary>
        public ArchiveFrequencyConfig GetArchiveFrequencyConfig()
        {
            ArchiveFrequencyConfig result = new ArchiveFrequencyConfig();

            ArchiveFrequencyConfigEntry layer1Config = GetArchiveConfigEntryForFrequency(1);
            if (layer1Config.DurationSec == AlwaysArchive)
            {
                result.ArchiveFrequencyConfigEntries.Add(layer1Config);
                result.MaxArchives += layer1Config.MaxSnapshots;
                return result;
            }
            if (layer1Config.DurationSec != NeverArchive && layer1Config.MaxSnapshots != 0)
            {
                result.ArchiveFrequencyConfigEntries.Add(layer1Config);
                result.MaxArchives += layer1Config.MaxSnapshots;
            }

            for (int layerNum = 2; layerNum <= MaxArchiveLayers; ++layerNum)
            {
                ArchiveFrequencyConfigEntry entry = GetArchiveConfigEntryForFrequency(layerNum);
                if (entry.DurationSec == AlwaysArchive)
                {
                    throw new ArgumentException(String.Format("Archive configuration is not valid for layer {0}", layerNum));
                }
                if (entry.DurationSec != NeverArchive && entry.MaxSnapshots != 0)
                {
                    result.ArchiveFrequencyConfigEntries.Add(entry);
                    result.MaxArchives += entry.MaxSnapshots;
                }
            }

            if (result.ArchiveFrequencyConfigEntries.Count > 0)
            {
                // Whichever layer ends up first, even layer two when layer one is off, never
                // enforces spacing.
                result.ArchiveFrequencyConfigEntries[0].EnforceFrequency = false;
            }
            return result;
        }

        public uint GetMaxLayersExcludingArchives()
        {
            return configEnvironment.GetConfigNumericUint("maxLayersExcludingArchives", 20u);
        }

        /// <summary>
        /// layerNum must be 1 to 4. Each call returns a fresh entry re-read from configuration, and
        /// only layer 1 has EnforceFrequency off.
        /// </summary>
        private ArchiveFrequencyConfigEntry GetArchiveConfigEntryForFrequency(int layerNum)
        {
            return new ArchiveFrequencyConfigEntry
            {
                DurationSec = configEnvironment.GetConfigNumericLong(durationConfigNames[layerNum], durationDefaultValues[layerNum]),
                EnforceFrequency = layerNum != 1,
                MaxSnapshots = configEnvironment.GetConfigNumericUint(maxSnapshotsConfigNames[layerNum], (uint)maxSnapshotsDefaultValues[layerNum]),
            };
        }

        private static ArchiveFrequencyConfigEntry GetNextArchiveFrequencyConfig(IList<ArchiveFrequencyConfigEntry> archiveConfig,
                                                                                 ArchiveFrequencyConfigEntry current)
        {
            for (int i = 0; i < archiveConfig.Count; ++i)
            {
                // ArchiveFrequencyConfigEntry does not override Equals, so this search matches by
                // reference. It returns null after the last entry, or when current is not in the
                // list.
                if (current.Equals(archiveConfig[i]))
                {
                    if (i > archiveConfig.Count - 2) return null;
                    return archiveConfig[i + 1];
                }
            }
            return null;
        }
    }
}
