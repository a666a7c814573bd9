/*
 * Keeps a bounded, time-windowed list of recently accessed file paths, ordered by access time and
 * then by path. Audit converts each FILETIME to a 64-bit count and drops accesses that are too old
 * relative to the newest time seen. Otherwise it inserts the entry, advances that newest time and
 * trims the list by count and by age. GetFileAccessList copies the paths out oldest first. Clear
 * nulls the list, so the getter returns null until the next Audit recreates it, while the newest
 * time is kept.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class FileAccessAuditor : IFileAccessAuditor
    {
        /// <summary>
        /// Sort key for the list. Ordering by time and then by ordinal path keeps index 0 the
        /// oldest entry, and lets different paths with the same tick coexist as distinct keys.
        /// </summary>
        private struct FileListEntry : IComparable<FileListEntry>
        {
            public ulong AccessTime;
            public string Path;

            public FileListEntry(ulong accessTime, string fullPath)
            {
                AccessTime = accessTime;
                Path = fullPath;
            }

            public int CompareTo(FileListEntry other)
            {
                if (AccessTime != other.AccessTime)
                {
                    // Comparing instead of subtracting avoids a ulong difference that would not
                    // fit in the int result.
                    return AccessTime > other.AccessTime ? 1 : -1;
                }
                return string.Compare(Path, other.Path, StringComparison.Ordinal);
            }
        }

        private readonly ILogger logger = LogFactory.GetLogger(typeof (FileAccessAuditor));

        /// <summary>
        /// Window length in 100-nanosecond FILETIME units.
        /// </summary>
        private ulong intervalInHandredNanos;
        private int maxItems;
        /// <summary>
        /// Newest access time seen so far. It starts at 0, so nothing counts as too old before the
        /// first Audit.
        /// </summary>
        private ulong latest;
        private SortedList<FileListEntry, String> fileList = new SortedList<FileListEntry, String>();

        public FileAccessAuditor()
        {
            IConfiguration conf = T.Self.GetConfiguration();
            uint configInterval = (uint)conf.GetConfigInt("streamingLastAccessIntervalMinutes");
            maxItems = conf.GetConfigInt("streamingLastAccessMaxItems");
            latest = 0;
            // The product is computed in ulong. 600,000,000 units make one minute, so 5 minutes
            // gives 3,000,000,000.
            intervalInHandredNanos = configInterval * 600000000ul;
        }

        public void Audit(String fullPath, FILETIME accessFileTime)
        {
            ulong accessTime = TimeUtils.FileTimeToUlong(accessFileTime);
            // A stale access is dropped before insertion, so a late-arriving old event never
            // enters the list.
            if (TooOld(accessTime))
            {
                return;
            }
            if (fileList == null)
            {
                fileList = new SortedList<FileListEntry, String>();
            }
            // The same path at the same time twice forms a duplicate key; SortedList.Add then
            // throws ArgumentException. UpdateLatest runs before PurgeItems so that the age trim
            // uses the new window.
            Add(accessTime, fullPath);
            UpdateLatest(accessTime);
            PurgeItems();
        }

        private void Add(ulong accessTime, string fullPath)
        {
            try
            {
                fileList.Add(new FileListEntry(accessTime, fullPath), fullPath);
            }
            catch (Exception)
            {
                logger.WarnFormat("Failed on {0}, access time {1}", fullPath, accessTime);
                throw;
            }
        }

        private void PurgeItems()
        {
            // At most one entry is removed here. Each Audit adds at most one, so the count settles
            // at maxItems.
            if (fileList.Count > maxItems)
            {
                RemoveOldest();
            }
            // Keys[0] throws on an empty list. The loop cannot empty the list itself, because the
            // newest entry equals latest and is never too old.
            if (fileList.Count != 0)
            {
                while (TooOld(fileList.Keys[0].AccessTime))
                {
                    RemoveOldest();
                }
            }
        }

        private void RemoveOldest()
        {
            fileList.RemoveAt(0);
        }

        public void Clear()
        {
            // After this, GetFileAccessList returns null until a later Audit starts a new list.
            fileList = null;
        }

        private void UpdateLatest(ulong accessTime)
        {
            if (accessTime > latest)
            {
                latest = accessTime;
            }
        }

        private bool TooOld(ulong accessTime)
        {
            // Example: with interval 3,000,000,000 and latest 10,000,000,000, time 6,000,000,000
            // is dropped (9e9 < 1e10), while 7,000,000,000 sits exactly at the edge and is kept.
            return accessTime + intervalInHandredNanos < latest;
        }

        public FileAccessList GetFileAccessList()
        {
            if (fileList == null)
            {
                return null;
            }
            return CreateFileAccessList();
        }

        private FileAccessList CreateFileAccessList()
        {
            FileAccessList items = new FileAccessList();
            items.Items = new string[fileList.Count];
            // Values follow key order, so the array runs from the oldest to the newest access.
            fileList.Values.CopyTo(items.Items, 0);
            return items;
        }
    }
}
