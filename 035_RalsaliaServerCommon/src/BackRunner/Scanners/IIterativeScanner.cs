using Ralsalia.Common;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Goes over a tree in parts: each Scan goes on after the entry it was given (null to start
    /// from the beginning) until the tree is done or its bound stops it. LastDone then holds where
    /// to go on from, null once the whole tree is done; FileCount counts the files of that Scan.
    /// </summary>
    public interface IIterativeScanner
    {
        void Scan(string lastDoneString, IQueueStatus queueStatus);

        string LastDone { get; }

        long FileCount { get; }
    }
}
