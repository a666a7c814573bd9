/*
 * Cache that never holds anything: IsInCache is always false, OpenFileRead returns null and
 * CacheReady is always true. Writers from AddFile discard their data, and BeginWrite calls its
 * completion handler synchronously with Success and the requested count. MaxSize reads 0 and
 * ignores assignment.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting {
    public class EmptyBranchReflectorCache : IBranchReflectorCache {
        private class DummyWriter : IBranchReflectorCacheWriter {
            public void Write(byte[] buffer, int offset, int count) {
            }

            public void BeginWrite(byte[] buffer, int offset, int count, BranchReflectorCacheWriteHandler onWriteComplete, object cookie) {
                onWriteComplete(this, IoStatus.Success, buffer, count, cookie);
            }

            public void Seek(long offset) {
            }

            public void Close() {
            }

            public void Dispose() {
            }
        }

        public IFileStream OpenFileRead(Signature signature) {
            return null;
        }

        public void RemoveFileFromCache(Signature signature) {
        }

        public void RequestCacheRebuild(bool requestLightScan) {
        }

        /// <summary>
        /// Because nothing is ever cached, the downloader keeps every requested file entry it finds
        /// in the manifest.
        /// </summary>
        public bool IsInCache(Signature signature) {
            return false;
        }

        public bool CacheReady {
            get { return true; }
        }

        public long MaxSize {
            get {
                return 0;
            }
            set {
            }
        }

        public void Load() {
        }

        public void Unload() {
        }

        public IBranchReflectorCacheWriter AddFile(string originalPath) {
            return new DummyWriter();
        }

        public void Clear() {
        }
    }
}
