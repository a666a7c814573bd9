using System;
using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// The disk space of the volumes, read from the system no more often than every
    /// "readDiskSpaceIntervalsSeconds" a volume, and kept in the volume table. A volume whose used
    /// share (in percent) reaches "criticalServerUsedDiskThresholdPrecentage" is critical, one that
    /// reaches "warningServerUsedDiskThresholdPrecentage" is at its warning threshold; a change of
    /// state raises DiskSpaceEvent with the bytes left. A volume whose space cannot be read counts
    /// as having enough.
    /// </summary>
    public class DiskSpaceManager : IDiskSpaceManager
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DiskSpaceManager));

        private const int DefaultReadIntervalSeconds = 60;
        private const int DefaultWarningThreshold = 80;
        private const int DefaultCriticalThreshold = 90;

        private readonly IServerCommonEnvironment environment;
        private readonly Dictionary<int, Reading> readings = new Dictionary<int, Reading>();

        private class Reading
        {
            public DateTime Time;
            public DiskFreeSpaceInfo Space;
            public DiskSpaceState State;
        }

        public DiskSpaceManager(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public event Action<Volume, DiskSpaceState, ulong> DiskSpaceEvent;

        /// <summary>
        /// Whether the volume holds the size and stays below its critical threshold after it.
        /// </summary>
        public bool HaveEnoughDiskspace(Volume volume, long requiredSize)
        {
            DiskFreeSpaceInfo space = Read(volume).Space;
            if (!space.ReadResults || space.TotalNumberOfBytes == 0)
            {
                return true;
            }
            if (requiredSize > 0 && space.FreeBytesAvailable < (ulong)requiredSize)
            {
                return false;
            }
            ulong left = space.FreeBytesAvailable - (ulong)Math.Max(requiredSize, 0);
            return GetState(new DiskFreeSpaceInfo(true, left, space.TotalNumberOfBytes, space.TotalNumberOfFreeBytes)) != DiskSpaceState.ExceedDiskSpaceCriticalThreshold;
        }

        public DiskSpaceState GetCurrentDiskSpaceState(Volume volume)
        {
            return Read(volume).State;
        }

        private static DiskSpaceState GetState(DiskFreeSpaceInfo space)
        {
            if (!space.ReadResults || space.TotalNumberOfBytes == 0)
            {
                return DiskSpaceState.EnoughDiskspace;
            }
            float used = space.GetUsagePresentage();
            if (used >= ConfigEnvironment.GetConfigNumericInt(ConfigParameter.CriticalServerUsedDiskThresholdPerecentage, DefaultCriticalThreshold))
            {
                return DiskSpaceState.ExceedDiskSpaceCriticalThreshold;
            }
            if (used >= ConfigEnvironment.GetConfigNumericInt(ConfigParameter.WarningServerUsedDiskThresholdPerecentage, DefaultWarningThreshold))
            {
                return DiskSpaceState.ExceedDiskSpaceWarningThreshold;
            }
            return DiskSpaceState.EnoughDiskspace;
        }

        private Reading Read(Volume volume)
        {
            DateTime now = environment.TimeService.UtcNow;
            TimeSpan interval = TimeSpan.FromSeconds(ConfigEnvironment.GetConfigNumericInt(ConfigParameter.ReadDiskSpaceIntervalsSeconds, DefaultReadIntervalSeconds));
            Reading reading;
            DiskSpaceState previous;
            lock (readings)
            {
                if (readings.TryGetValue(volume.Id, out reading) && now - reading.Time < interval)
                {
                    return reading;
                }
                previous = reading == null ? 0 : reading.State;
                DiskFreeSpaceInfo space = environment.Win32.GetDiskFreeSpaceEx(volume.Path);
                reading = new Reading { Time = now, Space = space, State = GetState(space) };
                readings[volume.Id] = reading;
            }
            if (reading.Space.ReadResults)
            {
                environment.Storage.RunUpdate(s => environment.CommonStorageOperations.UpdateVolumeCapacity(s, volume.Id,
                    (long)reading.Space.TotalNumberOfBytes, (long)reading.Space.FreeBytesAvailable));
            }
            else
            {
                logger.WarnFormat("The disk space of volume {0} could not be read", volume);
            }
            Action<Volume, DiskSpaceState, ulong> handler = DiskSpaceEvent;
            if (reading.State != previous && handler != null)
            {
                handler(volume, reading.State, reading.Space.FreeBytesAvailable);
            }
            return reading;
        }
    }
}
