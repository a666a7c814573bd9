/*
 * Holds per-key file statistics and the generic single-key visitor that fills them. An Entry
 * counts every file added and separately counts unique files, meaning those whose data signature
 * globalSis does not yet hold; it also keeps the files in a size-ordered heap.
 * WriteBackManifestVisitor maps each key to one Entry: a subclass sets currentEntry, Visit lowers
 * the unique totals of the earlier Entry named by GetPreviousAffectedEntry, then adds the file to
 * the current Entry.
 */
using System.Collections.Generic;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors
{
    public class Entry
    {
        /// <summary>
        /// Ordered only by Size, so two files of equal size compare as equal whatever their paths.
        /// </summary>
        public struct InnerFileEntry : System.IComparable<InnerFileEntry>
        {
            public long Size { get; set; }
            public string Path { get; set; }


            public int CompareTo(InnerFileEntry other)
            {
                return Size.CompareTo(other.Size);
            }
        }

        private readonly ISis globalSis;

        public long TotalFileCount { get; private set; }


        public long TotalFileSize { get; private set; }

        public long UniqueFileCount { get; private set; }

        public long UniqueFileSize { get; private set; }

        /// <summary>
        /// Read by the field initializer of entries when each Entry is constructed, so changing it
        /// affects only Entry objects created afterwards.
        /// </summary>
        public static int StoredEntriesMaxCount = 16;

        private readonly Heap<InnerFileEntry> entries = new LimitedSizeMaxHeap<InnerFileEntry>(StoredEntriesMaxCount, (x, y) => x.CompareTo(y));

        public Entry(ISis sis)
        {
            globalSis = sis;
            TotalFileCount = 0;
            TotalFileSize = 0;
            UniqueFileCount = 0;
            UniqueFileSize = 0;
        }

        /// <summary>
        /// Total count and size always grow; the file lands in the heap before the uniqueness
        /// check, so non-unique files are stored there too.
        /// </summary>
        public void Add(FileEntry entry)
        {
            TotalFileCount++;
            TotalFileSize += entry.Size;

            entries.Enqueue(new InnerFileEntry
                                {
                                    Path = entry.Path,
                                    Size = entry.Size
                                });

            // A signature already known to globalSis means the file is a copy, so it is left out
            // of the unique totals.
            if (globalSis.HasEntry(entry.DataSignature))
                return;

            UniqueFileCount++;
            UniqueFileSize += entry.Size;
        }

        /// <summary>
        /// Undoes the unique share of a file added earlier elsewhere: one file fewer and its size
        /// removed.
        /// </summary>
        public void DecreaseUniqueCount(FileEntry entry)
        {
            UniqueFileCount--;
            UniqueFileSize -= entry.Size;
        }

        public IEnumerable<InnerFileEntry> Entries {
            get { return entries.ReverseSortedValues(); }
        }
    }

    /// <summary>
    /// Visitor aggregates content entries by key. 
    /// file entry that stays the only instance of its data signature across entire images will be reported 
    /// to be removed from owner heap.
    /// </summary>
    public abstract class WriteBackManifestVisitor<TKey, TValue> : IManifestVisitor where TValue : Entry
    {
        protected readonly IDictionary<TKey, TValue> storedEntries =
            new Dictionary<TKey, TValue>();

        protected long cvdId;
        protected TValue currentEntry = default(TValue);
        protected readonly ISis globalSis;
        
        public IDictionary<TKey, TValue> Entries
        {
            get { return storedEntries; }
        }

        protected WriteBackManifestVisitor(ISis globalSis)
        {
            this.globalSis = globalSis;
        }

        public virtual void StartManifest(long cvdId)
        {
            this.cvdId = cvdId;
        }

        public abstract void EndManifest();

        /// <summary>
        /// TValue is a class, so the default result is null and Visit decreases nothing.
        /// </summary>
        protected virtual TValue GetPreviousAffectedEntry(FileEntry entry)
        {
            return default(TValue);
        }

        public virtual void Visit(FileEntry node)
        {
            // Subclasses must set currentEntry before calling this; with no current entry the file
            // is ignored entirely.
            if (currentEntry == null)
                return;

            // The earlier entry is decreased before the new file is added, so both changes for one
            // file happen in a single call.
            TValue previousAffectedEntry = GetPreviousAffectedEntry(node);
            if (previousAffectedEntry != null)
                previousAffectedEntry.DecreaseUniqueCount(node);

            if (currentEntry != null)
                currentEntry.Add(node);
        }

        public abstract void Done();
    }
}
