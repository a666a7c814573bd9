using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Moq;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.BackRunner.TaskStepFactory;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Stores;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// Runs every unit of work at once, with no session: the storage operations are faked.
    /// </summary>
    public class DirectStorage : IStorage
    {
        public T RunQuery<T>(Func<ISession, T> doQuery) { return doQuery(null); }
        public T RunQuery<T>(Func<ISession, T> doQuery, IsolationLevel isolationLevel) { return doQuery(null); }
        public void RunQueries(Action<ISession> doQuery) { doQuery(null); }
        public void RunUpdate(Action<ISession> doUpdate) { doUpdate(null); }
        public void RunUpdate(Action<ISession> doUpdate, IsolationLevel isolationLevel) { doUpdate(null); }
        public T RunUpdate<T>(Func<ISession, T> doUpdate) { return doUpdate(null); }
        public T RunUpdate<T>(Func<ISession, T> doUpdate, IsolationLevel isolationLevel) { return doUpdate(null); }
        public void RunUpdate(Action<ISession> doUpdate, short retries) { doUpdate(null); }
        public T RunUpdate<T>(Func<ISession, T> doUpdate, short retries) { return doUpdate(null); }
        public void RunBatchUpdate(Action<ISession> doUpdate, int batchSize) { doUpdate(null); }
        public T RunBatchUpdate<T>(Func<ISession, T> doUpdate, int batchSize) { return doUpdate(null); }
        public void RunBatchUpdate(Action<ISession> doUpdate, IsolationLevel isolationLevel, int batchSize) { doUpdate(null); }
        public T RunBatchUpdate<T>(Func<ISession, T> doUpdate, IsolationLevel isolationLevel, int batchSize) { return doUpdate(null); }
        public void Close() { }
        public void Cleanup() { }
        public void PrepareForShutdown() { }
    }

    public class BackRunnerTests
    {
        private readonly Mock<IServerCommonEnvironment> environment = new Mock<IServerCommonEnvironment>();
        private readonly Mock<ICommonStorageOperations> operations = new Mock<ICommonStorageOperations>();
        private readonly Mock<IDeviceOperations> devices = new Mock<IDeviceOperations>();
        private readonly PvdId cvdId = new PvdId(7);
        private readonly Pvd cvd;

        public BackRunnerTests()
        {
            cvd = new Pvd { PvdId = cvdId, PvdFileCount = 3, PendingRemoval = true, Volume = new Volume { Id = 1 } };
            environment.Setup(e => e.GetTaskStepFactory()).Returns(new UniversalTaskStepFactory());
            environment.Setup(e => e.Storage).Returns(new DirectStorage());
            environment.Setup(e => e.CommonStorageOperations).Returns(operations.Object);
            environment.Setup(e => e.GetDeviceOperations()).Returns(devices.Object);
            environment.Setup(e => e.EventLogger).Returns(new Mock<IEventLogger>().Object);
            environment.Setup(e => e.InProgress).Returns(new TaskExecutionResult(false, true, TimeSpan.Zero));
            environment.Setup(e => e.InProgressOnYield).Returns(new TaskExecutionResult(false, false, TimeSpan.Zero));
            environment.Setup(e => e.InProgressOnException).Returns(new TaskExecutionResult(false, false, TimeSpan.Zero));
            environment.Setup(e => e.Completed).Returns(new TaskExecutionResult(true, false, TimeSpan.Zero));
            environment.Setup(e => e.CreateOnVolumeMover(It.IsAny<Volume>(), It.IsAny<ITaskBound>(), It.IsAny<string>(), It.IsAny<string>())).Returns(new DoneScanner());
            environment.Setup(e => e.CreateCvdRemover(It.IsAny<Volume>(), cvdId, It.IsAny<ITaskBound>(), true, It.IsAny<long>())).Returns(new DoneScanner());
            operations.Setup(o => o.GetCvd(It.IsAny<ISession>(), cvdId, true)).Returns(cvd);
            devices.Setup(d => d.AreCvdDevicesDisconnected(cvdId)).Returns(true);
        }

        private class DoneScanner : IIterativeScanner
        {
            public void Scan(string lastDoneString, IQueueStatus queueStatus) { }
            public string LastDone { get { return null; } }
            public long FileCount { get { return 0; } }
        }

        [Fact]
        public void RemovingACvdTakesItsDevicesAwayThenItsFilesThenItsRecord()
        {
            var task = new RemoveCvdWorkTask(new[] { cvdId }, new TaskId(5), environment.Object);

            TaskExecutionResult result = task.RunTask(new QueueStatus());

            Assert.True(result.Finished);
            Assert.Equal(TaskState.Completed, task.State);
            devices.Verify(d => d.DisconnectCvdDevices(cvdId, true));
            devices.Verify(d => d.RemoveCvdDevices(cvdId));
            environment.Verify(e => e.CreateOnVolumeMover(cvd.Volume, It.IsAny<ITaskBound>(), StaticUtils.ConstructCvdPath(cvdId), It.IsAny<string>()));
            operations.Verify(o => o.RemoveCvd(It.IsAny<ISession>(), cvdId), Times.Once());
        }

        [Fact]
        public void ARemovalCancelledBeforeItsFilesAreTouchedGivesTheCvdBack()
        {
            var task = new RemoveCvdWorkTask(new[] { cvdId }, new TaskId(5), environment.Object);

            task.CancelTask();

            Assert.Equal(TaskState.Canceled, task.State);
            Assert.False(cvd.PendingRemoval);
            operations.Verify(o => o.RemoveCvd(It.IsAny<ISession>(), It.IsAny<PvdId>()), Times.Never());
        }

        [Fact]
        public void ARemovalSavedByAnOlderServerGoesOnFromTheSameStep()
        {
            // CVD ids, index, task id, old state (WaitForContainerDisconnect), files done, file count, last connect.
            RemoveCvdSerializableState state = new TaskSerializedStateToLatestUpgrader().SafeDeserializeRemoveCvdFromPreviousVersion("7,8,;1;5;1;10;20;0");

            Assert.Equal(new[] { new PvdId(7), new PvdId(8) }, state.cvdIds);
            Assert.Equal(1, state.currCvdIndex);
            Assert.Equal(TaskState.WaitForDevicesDisconnected, state.state);
            Assert.Equal(20, state.currCvdSize);
            Assert.Equal(state.Serialize(), RemoveCvdSerializableState.Deserialize(state.Serialize()).Serialize());
        }

        [Fact]
        public void ALightIntegrityStateSavedUnderACultureWithAnotherTimeSeparatorReadsBack()
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.TimeSeparator = ".";
            CultureInfo saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            try
            {
                var time = new DateTime(2024, 3, 5, 10, 20, 30, DateTimeKind.Utc);
                var state = new LightDataIntegritySerializableState { taskId = new TaskId(5), cvdId = cvdId, lastScanTime = time };

                Assert.Equal(time, LightDataIntegritySerializableState.Deserialize(state.Serialize()).lastScanTime);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void AMoveStateKeepsEveryOriginalContainerModeAcrossARestart()
        {
            var state = new MoveCvdSerializableState { cvdIds = new[] { cvdId }, taskId = new TaskId(5), originalContainerState = new[] {
                new DeviceState(new ContainerId(31), ContainerMode.Resumed), new DeviceState(new ContainerId(32), ContainerMode.ManuallySuspended) } };

            DeviceState[] restored = MoveCvdSerializableState.Deserialize(state.Serialize()).originalContainerState;

            Assert.Equal(new[] { "31:Resumed", "32:ManuallySuspended" }, restored.Select(s => s.ToString()));
        }

        [Fact]
        public void AMoveOfTwoCvdsTakesTheSecondFromItsOwnVolume()
        {
            var second = new PvdId(8);
            var firstVolume = new Volume { Id = 1 };
            var secondVolume = new Volume { Id = 2 };
            operations.Setup(o => o.GetVolume(It.IsAny<ISession>(), It.Is<PvdId>(id => id.Id == 7))).Returns(firstVolume);
            operations.Setup(o => o.GetVolume(It.IsAny<ISession>(), It.Is<PvdId>(id => id.Id == 8))).Returns(secondVolume);
            operations.Setup(o => o.GetVolume(It.IsAny<ISession>(), 1)).Returns(firstVolume);
            operations.Setup(o => o.GetVolume(It.IsAny<ISession>(), 2)).Returns(secondVolume);
            operations.Setup(o => o.GetCvd(It.IsAny<ISession>(), It.IsAny<PvdId>())).Returns(cvd);
            var move = new MoveCvdEnvironment(environment.Object, null, (result, e) => { });
            move.Deserialize(new MoveCvdSerializableState { currCvdIndex = -1, cvdIds = new[] { cvdId, second }, sourceVolumeId = -1, targetVolumeId = 3,
                state = TaskState.Start, originalContainerState = new DeviceState[0], taskId = new TaskId(5), executionPath = MoveStateCode.MoveDefaultPath }.Serialize());
            Assert.NotNull(move.ProgressFormater);

            move.MoveToNextCvdAndLoadProperties();
            move.CreateCvdMoverOnSource();
            move.MoveToNextCvdAndLoadProperties();
            move.CreateCvdMoverOnSource();

            environment.Verify(e => e.CreateOnVolumeMover(secondVolume, It.IsAny<ITaskBound>(), StaticUtils.ConstructCvdPath(second), It.IsAny<string>()), Times.Once());
        }

        private class TreeLister : IScanLister
        {
            public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
            {
                DateTime time = DateTime.UtcNow;
                switch (path)
                {
                    case "": return new[] { new FileEntryInfo("b", true, time, time, time), new FileEntryInfo("a.txt", false, 1, time, time, time) };
                    case "b": return new[] { new FileEntryInfo("d.txt", false, 1, time, time, time), new FileEntryInfo("c.txt", false, 1, time, time, time) };
                    default: return new FileEntryInfo[0];
                }
            }
        }

        private class Recorder : NoActionScanner, IScanEventHandler
        {
            public readonly List<string> Files = new List<string>();
            void IScanEventHandler.OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus) { Files.Add(path); }
        }

        private class TwoFilesBound : ITaskBound
        {
            private int calls;
            public bool TaskShouldStop() { return ++calls % 2 == 0; }
        }

        [Fact]
        public void AScanStoppedByItsBoundGoesOnAfterTheLastFileDone()
        {
            var recorder = new Recorder();
            var scanner = new IterativeScanner(recorder, new TreeLister(), new TwoFilesBound());

            scanner.Scan(null, new QueueStatus());
            string stoppedAt = scanner.LastDone;
            scanner.Scan(stoppedAt, new QueueStatus());

            Assert.Equal(@"b\c.txt", stoppedAt);
            Assert.Equal(new[] { "a.txt", @"b\c.txt", @"b\d.txt" }, recorder.Files);
            Assert.Null(scanner.LastDone);
        }
    }
}
