using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Dedup;

namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// The staging area of an upload resumed with the same manifest: what the interrupted attempt
    /// already took in (by the saved resume state) is not asked for again. A state read from the
    /// backup copy may be behind, so from it only validated parts count.
    /// </summary>
    public class ResumedServerStagingArea : IStagingArea
    {
        protected readonly IStagingArea stagingArea;
        private readonly IResumeState resumeState;
        private readonly bool fromBackup;

        public ResumedServerStagingArea(IStagingArea stagingArea, IResumeState resumeState, bool fromBackup)
        {
            this.stagingArea = stagingArea;
            this.resumeState = resumeState;
            this.fromBackup = fromBackup;
        }

        protected virtual bool HasData(string path, Signature dataSignature)
        {
            ResumeStateInfo state = resumeState.GetState(path);
            return ResumeStateUtils.HasData(state) && (!fromBackup || ResumeStateUtils.IsDataValidated(state));
        }

        protected virtual bool HasMetadata(string path, Signature metaSignature)
        {
            ResumeStateInfo state = resumeState.GetState(path);
            return ResumeStateUtils.HasMetadata(state) && (!fromBackup || ResumeStateUtils.IsMetaValidated(state));
        }

        public bool NeedsFileData(string path, Signature dataSignature, long size)
        {
            return !HasData(path, dataSignature) && stagingArea.NeedsFileData(path, dataSignature, size);
        }

        public bool NeedsFileMetadata(string path, Signature metaSignature)
        {
            return !HasMetadata(path, metaSignature) && stagingArea.NeedsFileMetadata(path, metaSignature);
        }

        public bool NeedsDirMetadata(string path, Signature metaSignature)
        {
            return !HasMetadata(path, metaSignature) && stagingArea.NeedsDirMetadata(path, metaSignature);
        }

        public CreationResult PreserveData(string path, Signature dataSignature) { return stagingArea.PreserveData(path, dataSignature); }
        public CreationResult PreserveData(FileProperties properties) { return stagingArea.PreserveData(properties); }
        public void PreserveDirMeta(string path, Signature metaSignature) { stagingArea.PreserveDirMeta(path, metaSignature); }
        public void PreserveFileMeta(string path, Signature metaSignature) { stagingArea.PreserveFileMeta(path, metaSignature); }
        public bool NeedsPreserveFileMeta(string path) { return stagingArea.NeedsPreserveFileMeta(path); }
        public MetaData GetMetaData(string path, Signature metaSignature) { return stagingArea.GetMetaData(path, metaSignature); }
        public long GetFileSize(string path) { return stagingArea.GetFileSize(path); }
        public bool HaveEnoughDiskspace(char driveLetter, long requiredSize) { return stagingArea.HaveEnoughDiskspace(driveLetter, requiredSize); }
        public bool NeedsOfflineFile(string path, long size) { return stagingArea.NeedsOfflineFile(path, size); }
        public void CreateOfflineFile(string path, long fileSize) { stagingArea.CreateOfflineFile(path, fileSize); }
        public void PrintIoStatistics() { stagingArea.PrintIoStatistics(); }
    }
}
