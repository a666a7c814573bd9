/*
 * Keeps, for each signature, a one-byte set of flags that says whether its data has arrived and
 * whether it has been validated, in a dictionary guarded by the Sync lock. An arrival report
 * returns a PendingFileState that the caller must Commit before the change becomes visible, while
 * a validation changes the stored state directly. Entries are removed once they are complete and
 * disposed. Stop reports success only if the number of arrival reports equals the number of
 * entries ever created. After each arrival or validation, the virtual SyncInternalStructures hook
 * runs under the lock; SerializableUpdatedFilePartsTracer uses it for periodic backups.
 */
namespace Ralsalia.Net.Dedup
{
    using System.Collections.Generic;
    using System;

    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Stat;
    using Ralsalia.Net.DataTransfer;

    public class UpdatedFilePartsTracer
    {
        /// <summary>
        /// A set NeedDataMask bit means data is still needed, and a set DataValidatedMask bit means
        /// validated. Example values: 0x01 new, 0x00 arrived, 0x02 arrived and validated, 0x03
        /// validated before arrival.
        /// </summary>
        private const byte NeedDataMask = 0x01;
        private const byte DataValidatedMask = 0x02;

        /// <summary>
        /// Holds only entries not yet disposed; it is protected so the serializing subclass can
        /// write them out. Access it under Sync.
        /// </summary>
        protected readonly IDictionary<Signature, FileState> fileStates = new Dictionary<Signature, FileState>();

        private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (UpdatedFilePartsTracer));
        private readonly object syncObject = new object();

        /// <summary>
        /// Incremented once per arrival report, including repeated reports for the same signature.
        /// </summary>
        private uint completedFiles;
        /// <summary>
        /// Incremented once per new dictionary entry, whether an arrival or a validation created
        /// it.
        /// </summary>
        private uint totalFiles;
        private bool stateReporting = true;

#region RemoteStateReporting

        public bool StateReporting
        {
            get { return stateReporting; }
            set { stateReporting = value; }
        }

        public PendingFileState ReportFilePartHasArrived(Signature signature)
        {
            lock (Sync)
            {
                FileState state;
                GetOrCreateFileState(signature, out state);

                var pendingState = new PendingFileState(state);
                // The change is made on a clone, and the stored state still needs data until the
                // caller commits, so IsAllPartsArrived stays false until then.
                pendingState.NewState.MarkDataArrived();

                ReportState(signature, pendingState.NewState);

                SyncInternalStructures();

                // Counted per call, so reporting the same signature twice makes completed exceed
                // total and Stop return false.
                completedFiles++;

                return pendingState;
            }
        }

        private void ReportState(Signature signature, FileState state)
        {
            if (StateReporting)
            {
                logger.TraceFormat("Item with signature {0}: state is {1}", signature, state);
            }
        }

        protected virtual void SyncInternalStructures()
        {
        }

#endregion RemoteStateReporting

#region LocalStateReporting

        public void DataPartValidated(Signature signature)
        {
            lock (Sync)
            {
                FileState state;
                GetOrCreateFileState(signature, out state);
                // A validation for a signature that never arrives still creates an entry, which
                // keeps totalFiles above completedFiles and makes Stop return false.
                state.MarkDataValidated();

                SyncInternalStructures();
            }
        }        

        public bool IsAllPartsArrived(Signature signature)
        {
            lock (Sync)
            {
                FileState state;
                if (!GetFileState(signature, out state)) return false;

                return state.HaveAll;
            }
        }

        /// <summary>
        /// Gives the same answer as IsAllPartsArrived, since data is the only tracked part.
        /// </summary>
        public bool IsDataPartArrived(Signature signature)
        {
            return IsAllPartsArrived(signature);
        }

        public bool IsDataPartValidated(Signature signature)
        {
            lock (Sync)
            {
                FileState state;
                if (!GetFileState(signature, out state)) return false;

			    return state.IsDataValidated;
            }
        }

        public virtual void DisposeResource(Signature signature, bool wasFileSkipped)
        {
            lock (Sync)
            {
                DisposeResource(signature);
            }
        }

        public virtual bool Stop(bool isSuccess)
        {            
            logger.DebugFormat("FilePartsTracer stopped, active states: {0}, completed: {1}/{2}",
                               fileStates.Count, completedFiles, totalFiles);

            lock (Sync)
            {
                // Compares counts, not entry contents. For example, 3 entries created and 3
                // arrival reports pass even if one report repeated a signature and another entry
                // never arrived.
                if (totalFiles != completedFiles)
                {
                    string errorMessage =
                        string.Format(
                            "FilePartsTracer was stopped while not all files have been constructed - total files: {0}, completed: {1}",
                            fileStates.Count, completedFiles);
                    // Only a run reported as successful gets warnings listing each entry still
                    // missing data, while a failed run logs the summary at debug level; both
                    // return false.
                    if (isSuccess)
                    {
                        logger.Warn(errorMessage);
                        foreach (var pair in fileStates)
                        {
                            if (!pair.Value.HaveAll)
                            {
                                logger.WarnFormat("An item with signature {0} has a missing part [{1}]", pair.Key, pair.Value);
                            }
                        }
                    }
                    else
                    {
                        logger.Debug(errorMessage);
                    }

                    return false;
                }
            }

            return true;
        }

#endregion LocalStateReporting

        public object Sync
        {
            get { return syncObject; }
        }

        /// <summary>
        /// Callers must hold Sync. Returns the removed state only for a known signature whose data
        /// has arrived; otherwise the entry stays and null is returned.
        /// </summary>
        protected FileState DisposeResource(Signature signature)
        {
            FileState state;
            if (!GetFileState(signature, out state))
            {
                logger.TraceFormat("Tried to dispose info about an item '{0}', but info was not found", signature);
                return null;                
            }

            if (!state.HaveAll)
            {
                logger.TraceFormat("Tried to dispose info about an item '{0}' while not all part have arrived", signature);
                return null;
            }

            var removed = fileStates.Remove(signature);
            if (removed)
            {
                // Matches the amount added in GetOrCreateFileState, keeping the memory counter
                // balanced.
                statManager.Subtract(CounterNames.FileConstructorMemorySize, 16 + FileState.Size);

                return state;
            }

            logger.TraceFormat("Tried to dispose info about an item '{0}', but info was not found", signature);
            return null;
        }

        private bool GetFileState(Signature signature, out FileState state)
        {
            if (!fileStates.TryGetValue(signature, out state))
            {
                return false;
            }

            return true;
        }

        private void GetOrCreateFileState(Signature signature, out FileState state)
        {
            if (!GetFileState(signature, out state))
            {
                state = new FileState();
                ++totalFiles;

                fileStates.Add(signature, state);

                // 16 bytes are counted for the signature key plus FileState.Size; for example,
                // with 8-byte pointers that is 16 + 9 = 25.
                statManager.Add(CounterNames.FileConstructorMemorySize, 16 + FileState.Size);
            }
        }

        public class FileState
        {
            /// <summary>
            /// New states start with only the need-data bit set.
            /// </summary>
            private byte needParts = NeedDataMask;

            public FileState Clone()
            {
                return new FileState {needParts = needParts};
            }

            public void CopyValues(FileState source)
            {
                needParts = source.needParts;
            }

            #region Size calculations

            /// <summary>
            /// Estimated in-memory size for the memory counter: the flag byte plus one pointer.
            /// </summary>
            public static ushort Size
            {
                get
                {
                    return (ushort) (1 + /* needParts */
                                     IntPtr.Size) /* fake-reference */;
                }
            }

            public static int SerializedSize
            {
                get
                {
                    return 1; /* Only 'needParts' is serialized */
                }
            }

            #endregion

            /// <summary>
            /// Equal to HaveData because data is the only part tracked.
            /// </summary>
            public bool HaveAll
            {
                get { return HaveData; }
            }

            public bool HaveData
            {
                get { return (needParts & NeedDataMask) == 0; }
            }

            public bool IsDataValidated
            {
                get { return (needParts & DataValidatedMask) != 0; }
            }

            public void MarkDataArrived()
            {
                needParts = (byte)(needParts & ~NeedDataMask);
            }

            public void MarkDataValidated()
            {
                // Locks on the instance so it cannot interleave with PendingFileState.Commit,
                // which takes the same lock.
                lock (this)
                {
                    needParts = (byte)(needParts | DataValidatedMask);
                }
            }

            public byte[] ToByteArray()
            {
                var val = needParts;

                var buffer = new byte[SerializedSize];
                buffer[0] = val;

                return buffer;
            }

            public static FileState FromByteArray(byte[] data)
            {
                // Longer input is rejected, and the first byte is taken as the whole flag set.
                if (data.Length > SerializedSize)
                {
                    throw new System.Runtime.Serialization.SerializationException("Failed to deserialize FileState");
                }

                byte needs = data[0];

                var state = new FileState { needParts = needs };
                return state;
            }

            public override string ToString()
            {
                string result = HaveAll ? "Missing none" : "Missing data";

                if (IsDataValidated)
                {
                    result += " (data has been validated)";
                }

                return result;
            }
        }

        /// <summary>
        /// Lets a change be prepared on a clone and applied later. Commit replaces the flag byte
        /// of the original object with the clone's value, keeping a validated bit already set.
        /// </summary>
        public class PendingFileState
        {
            private readonly FileState originalFileState;
            private readonly FileState pendingState;

            public PendingFileState(FileState originalFileState)
            {
                this.originalFileState = originalFileState;
                pendingState = originalFileState.Clone();
            }

            public FileState NewState
            {
                get { return pendingState; }
            }

            /// <summary>
            /// A clone taken before a validation lacks the validated bit, so copying it alone would
            /// drop that validation; the bit is set again when the original already had it.
            /// </summary>
            public void Commit()
            {
                lock (originalFileState)
                {
                    bool wasValidated = originalFileState.IsDataValidated;
                    originalFileState.CopyValues(pendingState);
                    if (wasValidated)
                    {
                        originalFileState.MarkDataValidated();
                    }
                }
            }
        }
    }
}
