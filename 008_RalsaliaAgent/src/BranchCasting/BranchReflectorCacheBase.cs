/*
 * Common base for branch reflector caches that tracks the file streams handed out to readers so
 * they can all be closed together. Subclasses add a stream to activeStreams under unifiedLock when
 * they open it and return it wrapped in CacheReader. The reader removes the stream again when it
 * is closed or disposed. Unload disposes every stream still tracked and resets the cache's data
 * structures.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// The Branch Reflector will use the cache entries to find local files for
    /// peers to download directly from.  The cache
    /// consists of files and their signatures.
    /// </summary>
    public abstract class BranchReflectorCacheBase : IBranchReflectorCache
    {
        /// <summary>
        /// Guards activeStreams and any subclass state that must change together with it.
        /// </summary>
        protected readonly object unifiedLock = new object();
        /// <summary>
        /// Replaced rather than cleared by InitializeDataStructures.
        /// </summary>
        protected HashSet<IFileStream> activeStreams;

        protected BranchReflectorCacheBase()
        {
            InitializeDataStructures();
        }

        public abstract long MaxSize { get; set; }

        public abstract bool IsInCache(Signature signature);

        /// <summary>
        /// Runs under the lock, so no stream can be added or removed while the set is disposed and
        /// replaced.
        /// </summary>
        public void Unload()
        {
            lock (unifiedLock)
            {
                foreach (var stream in activeStreams)
                {
                    stream.Dispose();
                }
                InitializeCacheDataStructures();
            }
        }

        public abstract bool CacheReady { get; }

        public abstract void Load();

        public virtual void RequestCacheRebuild(bool requestLightScan) { }

        public abstract void Clear();

        public abstract IFileStream OpenFileRead(Signature signature);

        /// <summary>
        /// Removing a stream that is absent does nothing, so several close paths on one reader are
        /// harmless.
        /// </summary>
        protected void ReportStreamClose(IFileStream stream)
        {
            lock (unifiedLock)
            {
                activeStreams.Remove(stream);
            }
        }

        /// <summary>
        /// Hook for Unload, where subclasses holding extra cache state can reset it; the
        /// constructor calls the non-virtual InitializeDataStructures instead.
        /// </summary>
        protected virtual void InitializeCacheDataStructures()
        {
            InitializeDataStructures();
        }

        protected void InitializeDataStructures()
        {
            lock (unifiedLock)
            {
                activeStreams = new HashSet<IFileStream>();
            }
        }

        public abstract void RemoveFileFromCache(Signature signature);

        public abstract IBranchReflectorCacheWriter AddFile(string originalPath);


        protected class CacheReader : FileStreamDecorator
        {
            private readonly BranchReflectorCacheBase cache;

            public CacheReader(BranchReflectorCacheBase cache, string path, IFileStream srcStream)
                : base(path, srcStream)
            {
                this.cache = cache;
            }

            /// <summary>
            /// Each close form reports the wrapped source stream, which is the object the subclass
            /// put in activeStreams.
            /// </summary>
            public override void Close()
            {
                base.Close();
                cache.ReportStreamClose(srcStream);
            }

            public override void Dispose()
            {
                base.Dispose();
                cache.ReportStreamClose(srcStream);
            }

            public override void Close(Action<IoStatus> onCloseStreamComplete)
            {
                base.Close(onCloseStreamComplete);
                cache.ReportStreamClose(srcStream);
            }
        }
    }
}
