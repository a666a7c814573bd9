using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// The saved state of the redundancy upgrade work task (WorkTasks.RedundancyUpgradeTask) that
    /// the upgrade to version 5.7 queues for each CVD whose layers it clones.
    /// </summary>
    public class RedundancyUpgradeWorkTask
    {
        public enum TaskState
        {
            Unexecuted
        }

        public class SerializableState
        {
            public PvdId CvdId { get; set; }

            public TaskState CurrState { get; set; }
        }
    }
}
