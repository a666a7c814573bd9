using System;
using System.Globalization;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Server.BackRunner
{
    /// <summary>
    /// Merges the layers of a CVD's machine file system down to one, a slice at a time; the queue
    /// keeps only the CVD id between runs.
    /// </summary>
    [SerializableWorkTask(WorkTasks.FlattenTask)]
    public class FlattenTask : WorkTaskLongDuration
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FlattenTask));

        private readonly IFlatteningFileSystem machineFileSystem;
        private readonly PvdId cvdId;

        public FlattenTask(IFlatteningFileSystem machineFileSystem, PvdId cvdId, IServerStorageAdapter serverStorageAdapter, IServerCommonEnvironment serverCommonEnvironment)
        {
            this.machineFileSystem = machineFileSystem;
            this.cvdId = cvdId;
        }

        /// <summary>
        /// Rebuilds the task from its queue entry.
        /// </summary>
        public FlattenTask(ITaskEnvironment environment, string data)
            : this(environment.InitFlattenFileSystem(new PvdId(long.Parse(data, CultureInfo.InvariantCulture))),
                   new PvdId(long.Parse(data, CultureInfo.InvariantCulture)), environment.ServerStorageAdapter, environment.ServerCommonEnvironment)
        {
        }

        public override string Serialize()
        {
            return cvdId.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A slice that was cut short, or that left more than one layer, runs again later.
        /// </summary>
        public override TaskExecutionResult RunTask(IQueueStatus queueStatus)
        {
            bool finished = machineFileSystem.Flatten(queueStatus) && machineFileSystem.IsFlattenCompleted();
            logger.DebugFormat("Flattening of CVD {0} {1}", cvdId, finished ? "completed" : "continues later");
            return new TaskExecutionResult(finished, !finished, TimeSpan.Zero);
        }
    }
}
