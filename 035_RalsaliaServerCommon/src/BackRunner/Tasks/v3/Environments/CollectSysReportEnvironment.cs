using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.OperationsWrapper;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of collecting sysreports. A server is asked to collect its own and send it to
    /// the destination. Each device is given a token (the task's queue entry in the upper 32 bits,
    /// the device's place in the task above the low byte, the report type in the low byte) and
    /// asked, through its server, to collect; a device not connected is asked when it connects.
    /// The device uploads its report to the task's folder of the default volume under the token,
    /// and from there the task sends it to the destination (a share or an FTP site).
    /// </summary>
    public class CollectSysReportEnvironment : KeyedTaskEnvironment, IWaitForConditionBecomeTrueEnvironment
    {
        public const string KeyContainerIds = "ContainerIds";
        public const string KeyPending = "Pending";
        public const string KeyServerId = "ServerId";
        public const string KeyType = "SysreportType";
        public const string KeyDestination = "Destination";
        public const string KeyRemoteAddress = "RemoteAddress";
        public const string KeyUserName = "UserName";
        public const string KeyPassword = "Password";

        public CollectSysReportEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        public static IDictionary<string, string> Values(SysreportCollectionInfo info)
        {
            return new Dictionary<string, string>
            {
                { KeyType, ((int)info.SysreportType).ToString() },
                { KeyDestination, ((int)info.Destination).ToString() },
                { KeyRemoteAddress, info.RemoteAddress },
                { KeyUserName, info.UserName },
                { KeyPassword, info.Password }
            };
        }

        private SysreportCollectionInfo CollectionInfo
        {
            get
            {
                return new SysreportCollectionInfo((SysreportType)int.Parse(taskState[KeyType]), (SysreportDestinationType)int.Parse(taskState[KeyDestination]),
                    taskState[KeyRemoteAddress], taskState[KeyUserName], taskState[KeyPassword]);
            }
        }

        private IList<ContainerId> ContainerIds
        {
            get { return SimpleSerializer.FromString(taskState[KeyContainerIds]).Select(ContainerId.Parse).ToList(); }
        }

        /// <summary>
        /// The places (in ContainerIds) of the devices whose report has not arrived yet.
        /// </summary>
        private IList<int> Pending
        {
            get { return SimpleSerializer.FromString(taskState[KeyPending]).Select(int.Parse).ToList(); }
            set { taskState[KeyPending] = SimpleSerializer.ToString(value); }
        }

        private long Token(int place)
        {
            return (WorkQueueId << 32) | ((long)(place + 1) << 8) | (long)(byte)CollectionInfo.SysreportType;
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            var operations = ServerCommonEnvironment.CommonStorageOperations;
            switch (state)
            {
                case TaskState.NotifyServer:
                    ServerCommonEnvironment.CreateMessageEnqueuer().EnqueueMessages(new List<Message>
                    {
                        new CollectSysreportOnServerMessage(CollectionInfo, int.Parse(taskState[KeyServerId]))
                    });
                    break;
                case TaskState.NotifyDevices:
                    IList<ContainerId> containerIds = ContainerIds;
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        for (int place = 0; place < containerIds.Count; place++)
                        {
                            Container device = operations.GetContainer(s, containerIds[place]);
                            operations.SetSysReportToken(s, containerIds[place], Token(place));
                            if (device.ServerID.HasValue)
                            {
                                operations.EnqueueMessage(s, MessageType.CollectSysreportOnDevice, device.ServerID.Value, device.ContainerId.ToString());
                            }
                        }
                    });
                    Pending = Enumerable.Range(0, containerIds.Count).ToList();
                    break;
                case TaskState.CleanDestination:
                    IFileSystem volume = ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(ServerCommonEnvironment.DefaultVolume);
                    string folder = StaticUtils.ConstructTaskTempStorageLocation(WorkQueueId);
                    if (volume.IsDir(folder))
                    {
                        volume.DeleteDir(FileProperties.DiskOnly(folder), true);
                    }
                    break;
                default:
                    return base.RunCustomAction(state);
            }
            return ServerCommonEnvironment.InProgress;
        }

        #region Waiting for the reports

        public string OnStartingStepMessage
        {
            get { return "Checking which devices uploaded their sysreports."; }
        }

        public string OnConditionNotSatisfiedMessage
        {
            get { return "Waiting for the devices to upload their sysreports."; }
        }

        public string OnConditionSatisfiedMessage
        {
            get { return "Every device's sysreport was sent to its destination."; }
        }

        /// <summary>
        /// Each report that arrived is sent to the destination and its device's token taken off;
        /// true once none is missing.
        /// </summary>
        public Func<bool> Condition
        {
            get { return DeliverArrivedReports; }
        }

        private bool DeliverArrivedReports()
        {
            IList<ContainerId> containerIds = ContainerIds;
            IFileSystem folder = new MountedFileSystem(ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(ServerCommonEnvironment.DefaultVolume),
                StaticUtils.ConstructTaskTempStorageLocation(WorkQueueId));
            var pending = new List<int>();
            foreach (int place in Pending)
            {
                var report = FileProperties.DiskOnly(Token(place).ToString(CultureInfo.InvariantCulture));
                if (!folder.Exists(report))
                {
                    pending.Add(place);
                    continue;
                }
                Container device = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetContainer(s, containerIds[place]));
                using (IFileStream stream = folder.OpenFileRead(report))
                {
                    Deliver(stream, string.Format("{0}_{1}.zip", device.MachineName, report.path));
                }
                ServerCommonEnvironment.Storage.RunUpdate(s => ServerCommonEnvironment.CommonStorageOperations.ResetSysReportToken(s, containerIds[place]));
            }
            Pending = pending;
            return pending.Count == 0;
        }

        private void Deliver(IFileStream report, string fileName)
        {
            SysreportCollectionInfo info = CollectionInfo;
            if (info.Destination == SysreportDestinationType.Ftp)
            {
                ServerCommonEnvironment.GetFtpClient().Upload(info.RemoteAddress.TrimEnd('/') + "/" + fileName, info.UserName, info.Password, report);
                return;
            }
            new SysReportThrowingOnIoWrapper().Wrap(() =>
            {
                using (IFileStream target = ServerCommonEnvironment.GlobalNasFileSystem.CreateFile(FileProperties.DiskOnly(StringUtils.ConcatPath(info.RemoteAddress, fileName))))
                {
                    DataUtils.CopyContent(report, target);
                }
            });
        }

        #endregion
    }
}
