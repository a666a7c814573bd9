using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Walks the lister's tree depth first, entries of a directory in ordinal name order, and
    /// hands each to the event handler. After each file it asks the task bound whether to stop;
    /// a later Scan given LastDone goes on with the entry after it. Directories already entered
    /// before are not started again, but are finished when their last entry is done.
    /// </summary>
    public class IterativeScanner : IIterativeScanner
    {
        private const char Separator = '\\';

        private readonly IScanEventHandler eventHandler;
        private readonly IScanLister lister;
        private readonly ITaskBound taskBound;

        public IterativeScanner(IScanEventHandler eventHandler, IScanLister lister, ITaskBound taskBound)
        {
            this.eventHandler = eventHandler;
            this.lister = lister;
            this.taskBound = taskBound;
        }

        public string LastDone { get; private set; }

        public long FileCount { get; private set; }

        public void Scan(string lastDoneString, IQueueStatus queueStatus)
        {
            LastDone = lastDoneString;
            FileCount = 0;
            string[] resumeAfter = lastDoneString == null ? null : lastDoneString.Split(Separator);
            if (resumeAfter == null)
            {
                eventHandler.OnScanStart();
            }
            if (ScanDirectory(string.Empty, resumeAfter, queueStatus))
            {
                eventHandler.OnScanEnd();
                LastDone = null;
            }
        }

        /// <summary>
        /// True when the directory was gone over to its end, false when the bound stopped the
        /// scan within it.
        /// </summary>
        private bool ScanDirectory(string path, string[] resumeAfter, IQueueStatus queueStatus)
        {
            int depth = path.Length == 0 ? 0 : path.Split(Separator).Length;
            IEnumerable<FileEntryInfo> entries = lister.EnumerateEntries(path).OrderBy(e => e.Name, StringComparer.Ordinal);
            foreach (FileEntryInfo entry in entries)
            {
                string entryPath = path.Length == 0 ? entry.Name : path + Separator + entry.Name;
                int position = ComparePosition(entry.Name, depth, resumeAfter);
                if (entry.IsDir)
                {
                    if (position < 0)
                    {
                        continue;
                    }
                    bool resumingInside = position == 0 && resumeAfter.Length > depth + 1;
                    if (position == 0 && !resumingInside)
                    {
                        continue;
                    }
                    if (!resumingInside)
                    {
                        eventHandler.OnScanDirStart(entryPath, entry);
                    }
                    if (!ScanDirectory(entryPath, resumingInside ? resumeAfter : null, queueStatus))
                    {
                        return false;
                    }
                    eventHandler.OnScanDirFinish(entryPath);
                    resumeAfter = null;
                }
                else
                {
                    if (position <= 0)
                    {
                        continue;
                    }
                    queueStatus.ThrowIfShouldStop();
                    eventHandler.OnScanFile(entryPath, entry, queueStatus);
                    FileCount++;
                    LastDone = entryPath;
                    resumeAfter = null;
                    if (taskBound.TaskShouldStop())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Where an entry of this directory stands against the resume point: below zero before
        /// it, zero on its path, above zero after it (always, when there is no resume point).
        /// </summary>
        private static int ComparePosition(string name, int depth, string[] resumeAfter)
        {
            if (resumeAfter == null || resumeAfter.Length <= depth)
            {
                return 1;
            }
            return Math.Sign(string.CompareOrdinal(name, resumeAfter[depth]));
        }
    }
}
