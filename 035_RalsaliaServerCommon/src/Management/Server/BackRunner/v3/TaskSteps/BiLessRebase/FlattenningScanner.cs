/*
 * Adapts a flattening file system to the iterative scanner interface. One Scan call flattens
 * everything, with no resume point and no file count.
 */
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.v3.TaskSteps.BiLessRebase
{
    public class FlattenningScanner : IIterativeScanner
    {
        private readonly IFlatteningFileSystem ffs;
        private readonly ITaskBound taskBound;

        public FlattenningScanner(IFlatteningFileSystem ffs, ITaskBound taskBound)
        {
            this.ffs = ffs;
            this.taskBound = taskBound;
        }

        /// <summary>
        /// lastDoneString is ignored, so every call flattens from the start.
        /// </summary>
        public void Scan(string lastDoneString, Ralsalia.Common.IQueueStatus queueStatus)
        {
            ffs.Flatten(queueStatus, taskBound);
        }

        public string LastDone
        {
            get { return null; }
        }

        public long FileCount
        {
            get { return 0; }
        }
    }
}
