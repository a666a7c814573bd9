using System;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Runs another scanner and hands the number of files each Scan went over to the write-back,
    /// which keeps the task's progress.
    /// </summary>
    public class WriteBackScanner : IIterativeScanner
    {
        private readonly IIterativeScanner scanner;
        private readonly Action<long> writeBack;

        public WriteBackScanner(IIterativeScanner scanner, Action<long> writeBack)
        {
            this.scanner = scanner;
            this.writeBack = writeBack;
        }

        public void Scan(string lastDoneString, IQueueStatus queueStatus)
        {
            try
            {
                scanner.Scan(lastDoneString, queueStatus);
            }
            finally
            {
                writeBack(scanner.FileCount);
            }
        }

        public string LastDone
        {
            get { return scanner.LastDone; }
        }

        public long FileCount
        {
            get { return scanner.FileCount; }
        }
    }
}
