using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.EternalCleaner;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps.v3;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of the background tasks that go over the mounted volumes one after the other
    /// and run again after a pause: the eternal cleaner, which deletes the folders of work tasks
    /// gone from the queue, and the background SIS integrity check, which reads each entry of a
    /// volume's single-instance store changed since the volume's last full pass, slowed down by
    /// its throttling ratio (time resting for each unit of time working). The entries that
    /// cannot be read are reported, and the servers told to drop them from their caches, so that
    /// the data is uploaded again.
    /// </summary>
    public class BackgroundVolumeEnvironment : KeyedTaskEnvironment, ICyclicVolumeIterationEnvironment, IMarkLostTasksOnVolumeEnvironment,
        IScanSisAreaEnvironment, IScheduleNextRunStepEnvironment
    {
        private const string KeyVolumeId = "VolumeId";
        private const string KeyLost = "Lost";
        private const string KeyLastEntry = "LastEntry";
        private const string KeyPendingCheckTime = "PendingCheckTime";
        private const string KeyLastCheckTime = "LastCheckTime";
        private const string KeyInvalid = "Invalid";

        public BackgroundVolumeEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        public static string CreateTaskString()
        {
            return KeyedSerializableState.Create(null, TaskState.Starting, new Dictionary<string, string> { { KeyVolumeId, "-1" } });
        }

        public int CurrentVolumeId
        {
            get { return int.Parse(taskState[KeyVolumeId]); }
            set
            {
                if (value != CurrentVolumeId)
                {
                    LastEntry = null;
                }
                taskState[KeyVolumeId] = value.ToString();
            }
        }

        public Volume TargetVolume
        {
            get { return GetActiveVolume(); }
        }

        /// <summary>
        /// The eternal cleaner's pause between volumes (an hour unless the setting says otherwise).
        /// </summary>
        public long ExecuteInMs
        {
            get { return ConfigEnvironment.GetConfigNumericLong(ConfigParameter.EternalCleanerRescheduleInterval, 3600000); }
        }

        #region Eternal cleaner

        public IList<string> TasksToCleanupAfter
        {
            set { taskState[KeyLost] = SimpleSerializer.ToString(value); }
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            if (state != TaskState.CleanDestination)
            {
                return base.RunCustomAction(state);
            }
            IFileSystem volume = ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(TargetVolume);
            foreach (string folder in SimpleSerializer.FromString(taskState[KeyLost]))
            {
                volume.DeleteDir(FileProperties.DiskOnly(folder), true);
            }
            taskState[KeyLost] = null;
            return ServerCommonEnvironment.InProgress;
        }

        #endregion

        #region Background SIS integrity

        public Volume GetActiveVolume()
        {
            return ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, CurrentVolumeId));
        }

        private string LastCheckTimeKey
        {
            get { return KeyLastCheckTime + CurrentVolumeId; }
        }

        public DateTime LastCheckTime
        {
            get { return taskState[LastCheckTimeKey] == null ? DateTime.MinValue : new DateTime(long.Parse(taskState[LastCheckTimeKey]), DateTimeKind.Utc); }
        }

        public string LastEntry
        {
            get { return taskState[KeyLastEntry]; }
            set { taskState[KeyLastEntry] = value; }
        }

        public DateTime PendingCheckTime
        {
            get { return new DateTime(long.Parse(taskState[KeyPendingCheckTime] ?? "0"), DateTimeKind.Utc); }
            set { taskState[KeyPendingCheckTime] = value.Ticks.ToString(CultureInfo.InvariantCulture); }
        }

        public IFileSystem MountVolumeRaw(Volume volume)
        {
            return new MountedFileSystem(ServerCommonEnvironment.VolumeMounter.MountRawFileSystem(volume), DedupFileSystem.SisRoot);
        }

        public IIterativeScanner CreateScanner(IFileSystem fileSystem, IScanEventHandler eventHandler)
        {
            return new IterativeScanner(eventHandler, new FileSystemScanLister(fileSystem), TaskBound);
        }

        public IScanSisAreaThrottler CreateThrottler()
        {
            return new RatioThrottler(ServerCommonEnvironment.ThreadSleepUtils,
                ConfigEnvironment.GetConfigNumericDouble(ConfigParameter.BackgroundSisIntegrityThrottleRatio, 1));
        }

        public void ReportValidEntry(Signature signature)
        {
        }

        public void ReportInvalidEntry(Signature signature)
        {
            Volume volume = GetActiveVolume();
            ServerCommonEnvironment.EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.INTERNAL_SIS_INCONSISTENCY,
                ServerEventMinorCode.VOLUME_CONSISTENCY_ERROR_DETECTED, volume.Name, signature.ToString());
            taskState[KeyInvalid] = SimpleSerializer.ToString(SimpleSerializer.FromString(taskState[KeyInvalid]).Concat(new[] { signature.ToString() }));
        }

        /// <summary>
        /// The pass reached the end of the volume: its changes are checked from the time the pass
        /// began, and all the nodes, management ones too, drop the entries found unreadable from
        /// their caches.
        /// </summary>
        public void CompleteVolumeScan()
        {
            taskState[LastCheckTimeKey] = PendingCheckTime.Ticks.ToString(CultureInfo.InvariantCulture);
            LastEntry = null;
            var invalid = SimpleSerializer.FromString(taskState[KeyInvalid]).Select(s => new Signature(s)).ToList();
            if (invalid.Count > 0)
            {
                string data = new VolumeSignatureContainer().EncodeSignatures(
                    new Dictionary<int, IEnumerable<Signature>> { { CurrentVolumeId, invalid } },
                    new Dictionary<int, IEnumerable<Signature>>());
                ServerCommonEnvironment.CreateMessageEnqueuer().EnqueueBroadcastMessage(MessageType.UpdatePersistentCaches, data);
            }
            taskState[KeyInvalid] = null;
        }

        /// <summary>
        /// Sleeps after each entry for the given share of the time spent since the last sleep.
        /// </summary>
        private class RatioThrottler : IScanSisAreaThrottler
        {
            private readonly IThreadSleepUtils sleep;
            private readonly double ratio;
            private readonly Stopwatch working = Stopwatch.StartNew();

            public RatioThrottler(IThreadSleepUtils sleep, double ratio)
            {
                this.sleep = sleep;
                this.ratio = ratio;
            }

            public void ThrottleIfNeeded()
            {
                int pause = (int)(working.ElapsedMilliseconds * ratio);
                if (pause > 0)
                {
                    sleep.Sleep(pause);
                }
                working.Restart();
            }
        }

        #endregion
    }
}
