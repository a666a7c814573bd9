/*
 * Keeps reference counts in the headers of SIS entry files, one file per data signature, for
 * subclasses that call IncrementRefCount and DecrementRefCount. Each update first checks the GEN2
 * cache, then opens the entry file with retries, locks its 40-byte header area with retries, reads
 * the header and writes a new one at offset 0 before the stream is disposed. Entries flagged GEN2
 * are left untouched and added to the cache; an increment can promote an entry to GEN2, and a
 * decrement that reaches zero deletes the file. Retry counts and sleep ranges are read from the
 * environment once, in the constructor.
 */
using System;
using System.IO;
using System.Threading;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Randomness;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Volumes;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Server.Common.FileSystem
{
    public abstract class RefCountUpdaterBase
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RefCountUpdaterBase));
        /// <summary>
        /// Shared singleton counter manager, used here to count completed increment and decrement
        /// operations.
        /// </summary>
        protected static readonly StatManager<CounterNames> StatManager = StatManager<CounterNames>.Instance;

        protected readonly IServerCommonEnvironment serverCommonEnvironment;
        /// <summary>
        /// Remembers signatures known to be GEN2; a hit makes both update methods return without
        /// opening the file.
        /// </summary>
        private readonly IPersistentSisEntriesCache gen2Cache;
        private readonly IDedupVolumeStat dedupVolumeStat;
        protected readonly IFileSystem baseFileSystem;
        protected readonly Volume remoteStorageInfo;
        /// <summary>
        /// Open and lock retry settings are copied from the environment at construction, so an
        /// instance keeps the values it started with.
        /// </summary>
        private readonly int openRetryCount;
        private readonly int openRetrySleepMin;
        private readonly int openRetrySleepMax;
        private readonly int lockRetryCount;
        private readonly int lockRetrySleepMin;
        private readonly int lockRetrySleepMax;

        /// <summary>
        /// In verbose runs a note is logged when the time from taking the header lock to disposing
        /// the stream exceeds this many milliseconds.
        /// </summary>
        private const int LockAlertTimeInMs = 500;

        protected RefCountUpdaterBase(IFileSystem baseFileSystem, IServerCommonEnvironment serverCommonEnvironment, IPersistentSisEntriesCache gen2Cache, IDedupVolumeStat dedupVolumeStat, Volume remoteStorageInfo)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.gen2Cache = gen2Cache;
            this.dedupVolumeStat = dedupVolumeStat;
            this.baseFileSystem = baseFileSystem;
            this.remoteStorageInfo = remoteStorageInfo;
            openRetryCount = serverCommonEnvironment.OpenRetryCount;
            openRetrySleepMin = serverCommonEnvironment.OpenRetrySleepMin;
            openRetrySleepMax = serverCommonEnvironment.OpenRetrySleepMax;
            lockRetryCount = serverCommonEnvironment.LockRetryCount;
            lockRetrySleepMin = serverCommonEnvironment.LockRetrySleepMin;
            lockRetrySleepMax = serverCommonEnvironment.LockRetrySleepMax;
        }

        /// <summary>
        /// Adds delta to the entry's ref count and merges context.Hint into its CVD hints. Returns
        /// true when the signature is GEN2, cached or found in the header, or after the header is
        /// rewritten; returns false only when the file is missing and mustExist is false, since
        /// with mustExist true a missing file throws.
        /// </summary>
        protected bool IncrementRefCount(Signature signature, int delta, SisHeader.ContextHint context, bool mustExist)
        {
            SisCheckResult cachedResult = gen2Cache.GetCachedResult(signature);
            // Any cached result other than NotFound counts as GEN2.
            if (cachedResult != SisCheckResult.NotFound)
            {
                logger.VerboseFormat("Signature {0} is in GEN2 SIS (cached), ignoring increment operation.", signature);
                return true;
            }

            string sisPath = DedupFileSystem.GetSisPath(signature);
            int startTimer;
            // allowDelete is false because an increment never deletes the entry file.
            using (IFileStream stream = GetReadWriteSisStream(signature, sisPath, mustExist, false))
            {
                if (stream == null)
                {
                    logger.VerboseFormat("Unable to find signature {0} in SIS", signature );
                    return false;
                }

                // The header is read only after the lock is held, so the count read here is the
                // one overwritten below.
                AquireHeaderLock(stream);
                // Timing starts after the lock is taken and only when verbose logging is on;
                // otherwise startTimer stays 0 and is never read.
                startTimer = logger.IsVerboseEnabled ? Environment.TickCount : 0;

                SisHeader header = DedupFileSystem.ReadHeader(stream);
                if (header.IsGen2)
                {
                    logger.VerboseFormat("Signature {0} is in GEN2 SIS, ignoring increment operation.", signature );
                    gen2Cache.AddToCache(signature);
                }
                else
                {
                    // E.g. a header count of 3 with delta 2 gives 5.
                    int toUpdate = header.RefCount + delta;
                    // Rewinds so the new header is written at offset 0, over the old one.
                    stream.Seek(0);
                    // Combines the existing hints with this call's context, so the promotion check
                    // below counts the new context too.
                    var newCvdHints = new SisHeader.CvdHintsType(header.CvdHints, context.Hint);

                    bool shouldBeMarkedAsGen2File = ShouldBeMarkedAsGen2File(newCvdHints, signature);
                    if (shouldBeMarkedAsGen2File)
                    {
                        logger.TraceFormat("File for {0} would be marked as GEN2 SIS file", signature);
                        // A promoted entry gets Int32.MaxValue as its count instead of the summed
                        // value.
                        toUpdate = Int32.MaxValue;
                    }

                    SisHeader newHeader = new SisHeader(header.Version, header.Flags, toUpdate,
                                                        newCvdHints, header.DataSig, header.DataLen);
                    stream.Write(newHeader.ToByteArray() );
                    // Promotion moves one entry from the GEN1 to the GEN2 statistic and adds
                    // nothing to the SIS pointer count; a plain increment adds delta to it.
                    if (shouldBeMarkedAsGen2File)
                    {
                        gen2Cache.AddToCache(signature);
                        dedupVolumeStat.IncGen2Entries();
                        dedupVolumeStat.UpdateGen1Entries(-1);
                    }
                    else
                    {
                        dedupVolumeStat.UpdateSisPointers(delta);
                    }
                    logger.VerboseFormat("Ref count incremented for {0}, {1}->{2}", signature, header.RefCount, toUpdate);
                    StatManager.Increment(CounterNames.SisIncrementRefCountOperations);
                }
            }

            // Measured after the using block, so the span covers the read, the write and the
            // disposal.
            if (logger.IsVerboseEnabled)
            {
                int endTimer = Environment.TickCount;
                if (endTimer - startTimer > LockAlertTimeInMs)
                {
                    logger.VerboseFormat("++AquiredHeaderLock for file: {0}, lock was taken for: {1} ms", sisPath, endTimer - startTimer);
                }
            }
            return true;
        }


        /// <summary>
        /// True when the signature is on the common-files list or the merged hints have at least
        /// sisGen2ClearenceThreshold different contexts, read from configuration on every call with
        /// a default of 4; e.g. hints from 4 contexts promote the entry under the default.
        /// </summary>
        private bool ShouldBeMarkedAsGen2File(SisHeader.CvdHintsType newCvdHints, Signature dataSignature)
        {
            int gen2Clearence = ConfigEnvironment.GetConfigNumericInt("sisGen2ClearenceThreshold", 4);
            return (serverCommonEnvironment.CommonFilesList.IsFileCommon( dataSignature ) ||
                    newCvdHints.CountDifferentContexts() >= gen2Clearence);
        }

        /// <summary>
        /// Subtracts delta from the entry's ref count, clamping at zero, and deletes the entry file
        /// when the count reaches zero. GEN2 entries, cached or flagged in the header, are never
        /// decremented, and a missing file with mustExist false is only logged.
        /// </summary>
        protected void DecrementRefCount(Signature signature, int delta, bool mustExist)
        {
            SisCheckResult cachedResult = gen2Cache.GetCachedResult(signature);
            if (cachedResult != SisCheckResult.NotFound)
            {
                return;
            }

            // A zero delta returns before the file is opened, so no lock is taken and no statistic
            // changes.
            if (delta == 0)
            {
                logger.TraceFormat("Tried decrementing ref count by zero on signature {0}. Skipping operation.", signature);
                return;
            }

            string sisPath = DedupFileSystem.GetSisPath(signature);
            int startTimer;
            // allowDelete is true so the file can be deleted below while this stream still has it
            // open.
            using (IFileStream stream = GetReadWriteSisStream(signature, sisPath, mustExist, true))
            {
                if (stream == null)
                {
                    logger.ErrorFormat("Potential SIS inconsistency - unable to decrement ref count for signature: {0}", sisPath);
                    return;
                }

                AquireHeaderLock(stream);
                startTimer = logger.IsVerboseEnabled ? Environment.TickCount : 0;

                SisHeader header = DedupFileSystem.ReadHeader(stream);
                if (header.IsGen2)
                {
                    logger.VerboseFormat("File for {0} is in GEN2 SIS. Ignoring decrement operation.", signature );
                    gen2Cache.AddToCache(signature);
                }
                else
                {
                    int toUpdate = header.RefCount - delta;
                    // E.g. a count of 1 with delta 3 gives -2, which is logged and clamped to 0,
                    // so the entry is deleted.
                    if (toUpdate < 0)
                    {
                        logger.WarnFormat("Attempt decrementing ref count below zero ({0})", toUpdate);
                        toUpdate = 0;
                    }

                    // The SIS pointer statistic drops by the full delta even when the count was
                    // clamped.
                    dedupVolumeStat.UpdateSisPointers(-delta);

                    if (toUpdate != 0)
                    {
                        stream.Seek(0);
                        SisHeader newHeader = new SisHeader(header.Version, header.Flags, toUpdate,
                                                            header.CvdHints, header.DataSig, header.DataLen);
                        stream.Write(newHeader.ToByteArray() );
                    }
                    else
                    {
                        logger.TraceFormat("Deleting data on ref count zero: {0}", signature);

                        FileProperties deleteFileProperties =
                                new FileProperties
                                    {
                                            path = sisPath,
                                            type = FileType.PlainData
                                    };
                        // Deletes through the base file system while the locked stream is still
                        // open, which the Delete share mode requested at open time permits.
                        baseFileSystem.DeleteFile(deleteFileProperties);

                        dedupVolumeStat.UpdateGen1Entries(-1);
                    }

                    logger.VerboseFormat("Ref count decremented for {0}, {1}->{2}", signature, header.RefCount, toUpdate);
                    StatManager.Increment(CounterNames.SisDecrementRefCountOperations);
                }
            }

            if (logger.IsVerboseEnabled)
            {
                int endTimer = Environment.TickCount;
                if (endTimer - startTimer > LockAlertTimeInMs)
                {
                    logger.VerboseFormat("--AquiredHeaderLock for file: {0}, lock was taken for: {1} ms", sisPath, endTimer - startTimer);
                }
            }
        }

        /// <summary>
        /// Opens the entry file for reading and writing, retrying up to openRetryCount times on
        /// IOException with a random sleep between openRetrySleepMin and openRetrySleepMax. A null
        /// from OpenFile means the file does not exist: it returns null, or, when mustExist is
        /// true, reports a critical inconsistency event and throws SisEntryNotFoundException. If
        /// every attempt throws IOException it throws SisEntryAccessException.
        /// </summary>
        private IFileStream GetReadWriteSisStream(Signature sig, string sisPath, bool mustExist, bool allowDelete)
        {
            IFileStream stream = null;
            int totalTimeWait = Environment.TickCount;

            FileShare fileShare = FileShare.ReadWrite;
            if (allowDelete)
            {
                fileShare |= FileShare.Delete;
            }

            int i;
            for (i = 0; i < openRetryCount; i++)
            {
                try
                {
                    FileProperties openFileProperties = new FileProperties
                                        {
                                                path = sisPath,
                                                type = FileType.PlainData
                                        };
                    stream = baseFileSystem.OpenFile(openFileProperties, FileMode.Open,
                                                     FileAccess.ReadWrite, fileShare, FileStreamFlags.None);
                    // A missing file is not retried; the first null stream ends the loop by
                    // returning or throwing.
                    if (stream == null)
                    {
                        if (mustExist)
                        {
                            logger.ErrorFormat("Internal SIS inconsistency, cannot find SIS entry for existing signature: {0}", sisPath);
                            CommonServerStatisticsInfrastructure.TryIncrementSparseStatisticAtVolume(MetricType.VolumeSISInconsistencyEvents, 1, remoteStorageInfo.Id);
                            serverCommonEnvironment.EventLogger.ReportAndLogEvent(EventSeverity.Critical,
                                                                                  ServerEventMajorCode.INTERNAL_SIS_INCONSISTENCY,
                                                                                  ServerEventMinorCode.VOLUME_CONSISTENCY_ERROR_DETECTED,
                                                                                  (Exception)null,
                                                                                  remoteStorageInfo.Name,
                                                                                  remoteStorageInfo.Path, sig.ToString());
                            throw new SisEntryNotFoundException(sisPath);
                        }
                        return null;
                    }
                    // success!
                    break;
                }
                catch (IOException exc)
                {
                    // in .NET FileShare.Delete is not supported on windows XP (despite the documentation),
                    // therefore retry is needed.  FileShare.Delete is still required since the file may be deleted
                    // _after_ it was opened.
                    logger.VerboseFormat("Failed to open SIS file {0}: {1}, {2} retries left", 
                        sisPath, exc.Message, (openRetryCount - i - 1));
                    Thread.Sleep(RandomUtils.GetSleepTime(openRetrySleepMin, openRetrySleepMax));
                }
            }

            // A null stream here means every attempt failed with IOException, or openRetryCount is
            // zero or less; e.g. with 3 retries all failing, the log shows Retries=3.
            if (stream == null)
            {
                int totalTimeWaited = Environment.TickCount - totalTimeWait;
                logger.ErrorFormat("Error getting RW access to SIS file, signature={0}, TotalTimeWait={1:N0}ms, Retries={2}",
                                   sisPath, totalTimeWaited, i);
                throw new SisEntryAccessException(sisPath);
            }
            return stream;
        }

        /// <summary>
        /// Tries to lock the header area up to lockRetryCount times, sleeping a random time between
        /// lockRetrySleepMin and lockRetrySleepMax after each IOException; if no attempt succeeds
        /// it throws IOException with the total wait in milliseconds, and with a lockRetryCount of
        /// zero or less it throws without trying.
        /// </summary>
        private void AquireHeaderLock(IFileStream sisStream)
        {
            // get exclusive access to ref count area (first 40 bytes)
            bool locked = false;
            int startTimer = Environment.TickCount;

            for (int i = 0; i < lockRetryCount; i++ )  
            {
                try
                {
                    sisStream.Lock(0, 40);
                    locked = true;
                }
                catch (IOException)
                {
                    Thread.Sleep(RandomUtils.GetSleepTime(lockRetrySleepMin, lockRetrySleepMax));
                    continue;
                }
                // Reached only after a successful Lock, since a failed one continues the loop.
                break;
            }

            if (!locked)
            {
                int endTimer = Environment.TickCount;
                throw new IOException("Error getting exclusive access to ref count area, signature=" +
                                      sisStream.Path + ", waited for: " + (endTimer - startTimer) + " ms");
            }
        }
    }
}
