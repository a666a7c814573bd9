using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Display labels for a task's status code, keyed by its byte value.
    /// </summary>
    [Serializable]
    public class TaskStatusTypeStringEnum : DisplayEnum<byte>
    {
        public TaskStatusTypeStringEnum()
        {
            Add((byte)TaskStatusCode.Failed, ManagementStrings.Failed());
            Add((byte)TaskStatusCode.Canceled, ManagementStrings.Canceled());
            Add((byte)TaskStatusCode.Running, ManagementStrings.Running());
            Add((byte)TaskStatusCode.Paused, ManagementStrings.Paused());
            Add((byte)TaskStatusCode.Done, ManagementStrings.Done());
        }
    }
}
