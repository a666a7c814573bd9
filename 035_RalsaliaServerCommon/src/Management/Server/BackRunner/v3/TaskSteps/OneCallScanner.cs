using System;
using Ralsalia.Common;
using Ralsalia.Server.Common.BackRunner.Scanners;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.v3.TaskSteps
{
    /// <summary>
    /// A disk job done in one call, as FlattenningScanner flattens: it has no resume point, so a
    /// stopped job starts over.
    /// </summary>
    public class OneCallScanner : IIterativeScanner
    {
        private readonly Action<IQueueStatus> job;

        public OneCallScanner(Action<IQueueStatus> job)
        {
            this.job = job;
        }

        public void Scan(string lastDoneString, IQueueStatus queueStatus)
        {
            job(queueStatus);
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
