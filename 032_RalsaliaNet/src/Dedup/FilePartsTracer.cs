namespace Ralsalia.Net.Dedup
{
    using System;
    using System.Collections.Generic;

    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Net.DataTransfer;

    /// <summary>
    /// Tracks, for each file path, whether its data and meta parts have arrived and been validated.
    /// States are keyed by the path's signature. Every public member takes the lock on Sync; the
    /// protected DisposeResource(FileProperties, Signature) expects its caller to hold it.
    /// </summary>
    public class FilePartsTracer
    {
        private const byte NeedDataMask = 0x01;
        private const byte NeedMetaMask = 0x02;
        private const byte DataValidatedMask = 0x04;
        private const byte MetaValidatedMask = 0x08;
        private const byte DataIsGen2Mask = 0x10;

        protected readonly IDictionary<Signature, FileState> fileStates = new Dictionary<Signature, FileState>();

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FilePartsTracer));
        private readonly object syncObject = new object();

        private uint completedFiles;
        private uint totalFiles;
        private bool stateReporting = true;

        public bool StateReporting
        {
            get { return stateReporting; }
            set { stateReporting = value; }
        }

        public object Sync
        {
            get { return syncObject; }
        }

        public static Signature PathToSignature(string path)
        {
            using (var signatureCalc = new SignatureCalc())
            {
                return signatureCalc.CalculateSignatureFromPath(path);
            }
        }

        /// <summary>
        /// Marks the part a stream of the given type carries (data for file data, meta otherwise)
        /// on a clone of the file's state; the change takes effect when the caller commits it.
        /// success is false when that part had already arrived.
        /// </summary>
        public PendingFileState ReportFilePartHasArrived(FileProperties properties, StreamType type, out bool success)
        {
            lock (Sync)
            {
                FileState state;
                GetOrCreateFileState(properties.path, out state);

                var pendingState = new PendingFileState(state);
                bool isData = type == StreamType.FileData;
                success = isData ? !state.HaveData : !state.HaveMeta;
                if (isData)
                {
                    pendingState.NewState.MarkDataArrived();
                }
                else
                {
                    pendingState.NewState.MarkMetaArrived();
                }

                if (StateReporting)
                {
                    logger.TraceFormat("Item {0}: state is {1}", properties.path, pendingState.NewState);
                }

                if (success && !state.HaveAll && pendingState.NewState.HaveAll)
                {
                    completedFiles++;
                }

                SyncInternalStructures();
                return pendingState;
            }
        }

        public void DataPartValidated(FileProperties properties)
        {
            lock (Sync)
            {
                FileState state;
                GetOrCreateFileState(properties.path, out state);
                state.MarkDataValidated();
                SyncInternalStructures();
            }
        }

        public void MetaPartValidated(FileProperties properties)
        {
            lock (Sync)
            {
                FileState state;
                GetOrCreateFileState(properties.path, out state);
                state.MarkMetaValidated();
                SyncInternalStructures();
            }
        }

        public bool IsAllPartsArrived(FileProperties properties)
        {
            lock (Sync)
            {
                FileState state;
                return GetFileState(properties.path, out state) && state.HaveAll;
            }
        }

        public bool IsDataPartValidated(FileProperties properties)
        {
            lock (Sync)
            {
                FileState state;
                return GetFileState(properties.path, out state) && state.IsDataValidated;
            }
        }

        /// <summary>
        /// wasFileSkipped is not used here.
        /// </summary>
        public virtual void DisposeResource(FileProperties properties, bool wasFileSkipped)
        {
            lock (Sync)
            {
                DisposeResource(properties, PathToSignature(properties.path));
            }
        }

        /// <summary>
        /// totalFiles counts states created and completedFiles those whose parts all arrived; when
        /// they differ this returns false, and after a successful run each incomplete state is
        /// logged as a warning.
        /// </summary>
        public virtual bool Stop(bool isSuccess)
        {
            lock (Sync)
            {
                logger.DebugFormat("FilePartsTracer stopped, active states: {0}, completed: {1}/{2}",
                                   fileStates.Count, completedFiles, totalFiles);
                if (totalFiles == completedFiles)
                {
                    return true;
                }

                string errorMessage = string.Format(
                    "FilePartsTracer was stopped while not all files have been constructed - total files: {0}, completed: {1}",
                    totalFiles, completedFiles);
                if (!isSuccess)
                {
                    logger.Debug(errorMessage);
                    return false;
                }

                logger.Warn(errorMessage);
                foreach (var pair in fileStates)
                {
                    if (!pair.Value.HaveAll)
                    {
                        logger.WarnFormat("An item with signature {0} has a missing part [{1}]", pair.Key, pair.Value);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Called under the lock after every state change. The base class does nothing here.
        /// </summary>
        protected virtual void SyncInternalStructures()
        {
        }

        /// <summary>
        /// The caller must hold Sync. Removes and returns the state once all its parts have
        /// arrived; otherwise the state is kept and null is returned.
        /// </summary>
        protected FileState DisposeResource(FileProperties properties, Signature pathSignature)
        {
            FileState state;
            if (!fileStates.TryGetValue(pathSignature, out state))
            {
                logger.TraceFormat("Tried to dispose info about '{0}', but info was not found", properties.path);
                return null;
            }

            if (!state.HaveAll)
            {
                logger.TraceFormat("Tried to dispose info about '{0}' while not all parts have arrived", properties.path);
                return null;
            }

            fileStates.Remove(pathSignature);
            return state;
        }

        private bool GetFileState(string path, out FileState state)
        {
            return fileStates.TryGetValue(PathToSignature(path), out state);
        }

        private void GetOrCreateFileState(string path, out FileState state)
        {
            Signature signature = PathToSignature(path);
            if (!fileStates.TryGetValue(signature, out state))
            {
                state = new FileState();
                ++totalFiles;
                fileStates.Add(signature, state);
            }
        }

        public class FileState
        {
            private byte needParts = NeedDataMask | NeedMetaMask;

            /// <summary>
            /// The flag byte that follows each 16-byte path signature in a saved state file.
            /// </summary>
            public static int SerializedSize
            {
                get { return 1; }
            }

            public bool HaveData
            {
                get { return (needParts & NeedDataMask) == 0; }
            }

            public bool HaveMeta
            {
                get { return (needParts & NeedMetaMask) == 0; }
            }

            public bool HaveAll
            {
                get { return HaveData && HaveMeta; }
            }

            public bool IsDataValidated
            {
                get { return (needParts & DataValidatedMask) != 0; }
            }

            public bool IsMetaValidated
            {
                get { return (needParts & MetaValidatedMask) != 0; }
            }

            public bool DataIsGen2
            {
                get { return (needParts & DataIsGen2Mask) != 0; }
            }

            public FileState Clone()
            {
                return new FileState { needParts = needParts };
            }

            public void CopyValues(FileState source)
            {
                needParts = source.needParts;
            }

            public void MarkDataArrived()
            {
                needParts = (byte)(needParts & ~NeedDataMask);
            }

            public void MarkMetaArrived()
            {
                needParts = (byte)(needParts & ~NeedMetaMask);
            }

            public void MarkDataValidated()
            {
                lock (this)
                {
                    needParts |= DataValidatedMask;
                }
            }

            public void MarkMetaValidated()
            {
                lock (this)
                {
                    needParts |= MetaValidatedMask;
                }
            }

            public byte[] ToByteArray()
            {
                return new[] { needParts };
            }

            public static FileState FromByteArray(byte[] data)
            {
                if (data.Length > SerializedSize)
                {
                    throw new System.Runtime.Serialization.SerializationException("Failed to deserialize FileState");
                }
                return new FileState { needParts = data[0] };
            }

            public override string ToString()
            {
                string result = HaveAll ? "Missing none" : HaveData ? "Missing meta" : HaveMeta ? "Missing data" : "Missing data and meta";
                if (IsDataValidated)
                {
                    result += " (data has been validated)";
                }
                if (IsMetaValidated)
                {
                    result += " (meta has been validated)";
                }
                return result;
            }
        }

        /// <summary>
        /// A change prepared on a clone of a state; Commit copies it onto the tracked state, keeping
        /// validated bits already set.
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

            public void Commit()
            {
                lock (originalFileState)
                {
                    bool dataValidated = originalFileState.IsDataValidated;
                    bool metaValidated = originalFileState.IsMetaValidated;
                    originalFileState.CopyValues(pendingState);
                    if (dataValidated)
                    {
                        originalFileState.MarkDataValidated();
                    }
                    if (metaValidated)
                    {
                        originalFileState.MarkMetaValidated();
                    }
                }
            }
        }
    }
}
