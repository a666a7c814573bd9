using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// Keeps the reference count changes of a volume's SIS entries in a transaction log (the log
    /// storage folder of this server on the volume) and in memory, and writes them into the
    /// entries' headers later, each entry's net change at once, through the environment's ref
    /// count task queue. The log is allocated for RefCountPreAllocation records and grows by
    /// RefCountPreAllocationFactor; at RefCountCompaction records it is rewritten as one record per
    /// entry (its net change, none where the changes cancel out), and a log that compacting leaves
    /// at half that size or more is flushed. An entry whose pending decrements reach
    /// RefCountDirectDecrementThreshold is written at once. A log left by a run that stopped before
    /// its flush is read back when the updater is made, and flushed with the rest.
    /// </summary>
    public class DelayedRefCountUpdater : RefCountUpdaterBase, IRefCountUpdater
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DelayedRefCountUpdater));

        public const string LogFileName = "RefCount.log";

        /// <summary>
        /// A record: the entry's signature, the change (a little-endian int) and the context hint
        /// it came with. A record of the null signature ends the log.
        /// </summary>
        private const int RecordSize = Signature.Length + 5;

        private readonly IFileSystem logFileSystem;
        private readonly string logStorage;
        private readonly string logPath;
        private readonly IFileSystemErrorNotifier errorNotifier;
        private readonly object sync = new object();
        private readonly Dictionary<Signature, PendingChange> pending = new Dictionary<Signature, PendingChange>();
        private readonly int preAllocation;
        private readonly int preAllocationFactor;
        private readonly int compaction;
        private readonly int directDecrementThreshold;
        private long capacity;
        private long records;

        /// <summary>
        /// A net change of one entry and the context hints of its increments.
        /// </summary>
        private class PendingChange
        {
            public int Delta;
            public SisHeader.CvdHintsType Hints = new SisHeader.CvdHintsType(0);
        }

        /// <param name="sisFileSystem">The file system the SIS entries are in (the volume's).</param>
        /// <param name="logFileSystem">The file system the log storage path is on.</param>
        /// <param name="logStorage">The folder of this server's log.</param>
        public DelayedRefCountUpdater(IFileSystem sisFileSystem, IFileSystem logFileSystem, string logStorage, IPersistentSisEntriesCache gen2Cache,
                                      IServerCommonEnvironment serverCommonEnvironment, IDedupVolumeStat dedupVolumeStat, Volume volume,
                                      IFileSystemErrorNotifier errorNotifier)
            : base(sisFileSystem, serverCommonEnvironment, gen2Cache, dedupVolumeStat, volume)
        {
            this.logFileSystem = logFileSystem;
            this.logStorage = logStorage;
            this.errorNotifier = errorNotifier;
            logPath = StringUtils.ConcatPath(logStorage, LogFileName);
            preAllocation = Math.Max(1, serverCommonEnvironment.RefCountPreAllocation);
            preAllocationFactor = Math.Max(2, serverCommonEnvironment.RefCountPreAllocationFactor);
            compaction = Math.Max(2, serverCommonEnvironment.RefCountCompaction);
            directDecrementThreshold = serverCommonEnvironment.RefCountDirectDecrementThreshold;
            ReadLeftLog();
        }

        /// <summary>
        /// The changes not yet written into the entries' headers: the log's records.
        /// </summary>
        public long PendingRecords
        {
            get { lock (sync) return records; }
        }

        public void IncrementRefCount(Signature signature, SisHeader.ContextHint context)
        {
            Append(signature, 1, context.Hint);
        }

        /// <summary>
        /// The entry exists while its file does: a pending decrement deletes it only when flushed.
        /// </summary>
        public bool TryIncrementRefCount(Signature signature, SisHeader.ContextHint context)
        {
            lock (sync)
            {
                if (!baseFileSystem.Exists(new FileProperties { path = DedupFileSystem.GetSisPath(signature), type = FileType.PlainData }))
                {
                    return false;
                }
                Append(signature, 1, context.Hint);
                return true;
            }
        }

        public void DecrementRefCount(Signature signature)
        {
            Append(signature, -1, 0);
        }

        /// <summary>
        /// Writes the pending changes through the ref count task queue, then calls back.
        /// </summary>
        public void ForceFlush(Action completionCallback)
        {
            serverCommonEnvironment.EnqueueRefCountTask(() =>
            {
                try
                {
                    Flush();
                }
                finally
                {
                    completionCallback();
                }
            });
        }

        public bool TryRecoverAfterError()
        {
            try
            {
                lock (sync)
                {
                    Rewrite();
                }
                return true;
            }
            catch (IOException e)
            {
                logger.Warn(string.Format("The SIS transaction log {0} is still not writable", logPath), e);
                return false;
            }
        }

        /// <summary>
        /// Writes the pending changes into the entries' headers and removes the log storage.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                Flush();
                capacity = 0;
                logFileSystem.DeleteDir(FileProperties.DiskOnly(logStorage), true);
            }
        }

        /// <summary>
        /// Writes each entry's net change into its header, and empties the log. What fails to be
        /// written stays in the log.
        /// </summary>
        public void Flush()
        {
            lock (sync)
            {
                logger.DebugFormat("Flushing {0} SIS ref count changes of {1}", pending.Count, remoteStorageInfo.Path);
                try
                {
                    foreach (KeyValuePair<Signature, PendingChange> change in new List<KeyValuePair<Signature, PendingChange>>(pending))
                    {
                        Apply(change.Key, change.Value);
                        pending.Remove(change.Key);
                    }
                }
                finally
                {
                    Rewrite();
                }
            }
        }

        private void Apply(Signature signature, PendingChange change)
        {
            if (change.Delta > 0)
            {
                bool applied = false;
                foreach (byte hint in HintsOf(change.Hints))
                {
                    IncrementRefCount(signature, applied ? 0 : change.Delta, new SisHeader.ContextHint(hint), false);
                    applied = true;
                }
                if (!applied)
                {
                    IncrementRefCount(signature, change.Delta, new SisHeader.ContextHint(0), false);
                }
            }
            else if (change.Delta < 0)
            {
                DecrementRefCount(signature, -change.Delta, false);
            }
        }

        private static IEnumerable<byte> HintsOf(SisHeader.CvdHintsType hints)
        {
            uint packed = hints.Packed;
            for (int i = 0; i < 4; i++)
            {
                var hint = (byte)(packed >> (8 * i));
                if (hint != 0)
                {
                    yield return hint;
                }
            }
        }

        private PendingChange Add(Signature signature, int delta, byte hint)
        {
            PendingChange change;
            if (!pending.TryGetValue(signature, out change))
            {
                change = new PendingChange();
                pending.Add(signature, change);
            }
            change.Delta += delta;
            if (delta > 0)
            {
                change.Hints = new SisHeader.CvdHintsType(change.Hints, hint);
            }
            return change;
        }

        private void Append(Signature signature, int delta, byte hint)
        {
            lock (sync)
            {
                try
                {
                    if (capacity == 0)
                    {
                        Rewrite();
                    }
                    using (IFileStream log = logFileSystem.OpenFile(FileProperties.DiskOnly(logPath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        if (records == capacity)
                        {
                            capacity *= preAllocationFactor;
                            log.SetLength(capacity * RecordSize);
                        }
                        log.Seek(records * RecordSize);
                        byte[] record = ToRecord(signature, delta, hint);
                        log.Write(record, 0, record.Length);
                    }
                    records++;

                    PendingChange change = Add(signature, delta, hint);
                    if (delta < 0 && directDecrementThreshold > 0 && -change.Delta >= directDecrementThreshold)
                    {
                        Apply(signature, change);
                        pending.Remove(signature);
                        Rewrite();
                    }
                    else if (records >= compaction)
                    {
                        Rewrite();
                        if (records >= compaction / 2)
                        {
                            ForceFlush(() => { });
                        }
                    }
                }
                catch (RemoteStorageTemporarilyNotAvailableException)
                {
                    errorNotifier.OnError();
                    throw;
                }
            }
        }

        private static byte[] ToRecord(Signature signature, int delta, byte hint)
        {
            var record = new byte[RecordSize];
            Array.Copy(signature.Bytes, 0, record, 0, Signature.Length);
            Array.Copy(BitConverter.GetBytes(delta), 0, record, Signature.Length, 4);
            record[RecordSize - 1] = hint;
            return record;
        }

        /// <summary>
        /// Writes the log anew: one record per pending entry, in a file allocated for at least
        /// RefCountPreAllocation records.
        /// </summary>
        private void Rewrite()
        {
            var changes = new List<KeyValuePair<Signature, PendingChange>>();
            foreach (KeyValuePair<Signature, PendingChange> change in pending)
            {
                if (change.Value.Delta != 0)
                {
                    changes.Add(change);
                }
            }
            using (IFileStream log = logFileSystem.OpenFile(FileProperties.DiskOnly(logPath), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                pending.Clear();
                records = 0;
                capacity = Math.Max(preAllocation, changes.Count + 1);
                log.SetLength(capacity * RecordSize);
                foreach (KeyValuePair<Signature, PendingChange> change in changes)
                {
                    pending.Add(change.Key, change.Value);
                    byte hint = 0;
                    foreach (byte first in HintsOf(change.Value.Hints))
                    {
                        hint = first;
                        break;
                    }
                    byte[] record = ToRecord(change.Key, change.Value.Delta, hint);
                    log.Seek(records * RecordSize);
                    log.Write(record, 0, record.Length);
                    records++;
                }
            }
        }

        /// <summary>
        /// Takes in the records of a log a previous run left, and compacts it.
        /// </summary>
        private void ReadLeftLog()
        {
            using (IFileStream left = logFileSystem.OpenFileRead(FileProperties.DiskOnly(logPath)))
            {
                if (left == null)
                {
                    return;
                }
                var record = new byte[RecordSize];
                while (ReadRecord(left, record))
                {
                    var signature = Signature.FromByteArray(record, 0);
                    if (signature.IsNull)
                    {
                        break;
                    }
                    Add(signature, BitConverter.ToInt32(record, Signature.Length), record[RecordSize - 1]);
                }
            }
            logger.InfoFormat("Read {0} pending SIS ref count changes from {1}", pending.Count, logPath);
            Rewrite();
        }

        private static bool ReadRecord(IFileStream stream, byte[] record)
        {
            int read = 0;
            while (read < record.Length)
            {
                int count = stream.Read(record, read, record.Length - read);
                if (count <= 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }
    }
}
