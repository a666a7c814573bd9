using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// The work queue's task types (its Type column) as the version 2.0 upgrade steps name them.
    /// The types the server still runs carry WorkTasks' numbers. The numbers of the 2.0 restore to
    /// a new CVD and re-capture to a CVD, which it no longer has, are not in the tree: they take
    /// 170, which the server's list leaves free, and 171.
    /// </summary>
    public enum WorkTaskType : short
    {
        MoveCvd = WorkTasks.MoveCvdTask,
        CreateReferenceCvdFromBi = WorkTasks.CreateCvdFromBiTask,
        RestoreToNewCvd = 170,
        ReCaptureToCvd = 171
    }
}
