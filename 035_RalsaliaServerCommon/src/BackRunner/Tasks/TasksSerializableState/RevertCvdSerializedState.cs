/*
 * Plain property bag for a CVD revert task's state; it has no TaskSerializableState base and no
 * Serialize or Deserialize of its own, so it is written and read as a whole object.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class RevertCvdSerializedState
    {
        public PvdId CvdId { get; set; }
        public ExtendedArchiveInfo Info { get; set; }
        public TaskId Id { get; set; }
        public TaskState CurrentState { get; set; }
        public DeviceState[] OriginalContainersState { get; set; }
        public bool SystemOnly { get; set; }
        public string LastDone { get; set; }
        public ImageVersion PreRevertVersion { get; set; }
        public DateTime PreRevertUploadTime { get; set; }
        public DomainInfo DomainInfo { get; set; }
    }
}
