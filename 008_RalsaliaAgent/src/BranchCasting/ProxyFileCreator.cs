using System;
using System.IO;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// Creates files through the inner creator and copies every file written into the branch
    /// reflector cache, so peers can later fetch it from this reflector. The cache entry is
    /// committed when the file is closed; a cache failure drops the entry and never the file.
    /// </summary>
    public class ProxyFileCreator : IFileCreator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ProxyFileCreator));

        private readonly IFileCreator innerCreator;
        private readonly IBranchReflectorCache cache;

        public ProxyFileCreator(IFileCreator innerCreator, IBranchReflectorCache cache)
        {
            this.innerCreator = innerCreator;
            this.cache = cache;
        }

        public FileSystemId Id
        {
            get { return innerCreator.Id; }
        }

        public IFileStream CreateFile(FileProperties properties)
        {
            return AddToCache(properties, innerCreator.CreateFile(properties));
        }

        public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            return AddToCache(properties, innerCreator.CreateFile(properties, flags));
        }

        public void CreateDirectory(FileProperties properties)
        {
            innerCreator.CreateDirectory(properties);
        }

        public void CopyFile(FileProperties properties, string dstPath)
        {
            innerCreator.CopyFile(properties, dstPath);
        }

        public void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            innerCreator.CopyMetaData(srcProperties, dstPath);
        }

        public void SetMetadata(FileProperties properties, MetaData metaData)
        {
            innerCreator.SetMetadata(properties, metaData);
        }

        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return innerCreator.OpenExistingFile(properties, access);
        }

        private IFileStream AddToCache(FileProperties properties, IFileStream stream)
        {
            if (stream == null)
            {
                return null;
            }
            IBranchReflectorCacheWriter writer = cache.AddFile(properties.path);
            return writer == null ? stream : new CachingStream(properties.path, stream, writer);
        }

        /// <summary>
        /// Writes each block to the cache entry as well as to the file.
        /// </summary>
        private class CachingStream : FileStreamDecorator
        {
            private IBranchReflectorCacheWriter writer;

            public CachingStream(string path, IFileStream srcStream, IBranchReflectorCacheWriter writer)
                : base(path, srcStream)
            {
                this.writer = writer;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
                ToCache(w => w.Write(buffer, offset, count));
            }

            /// <summary>
            /// The cache copy is written before the file write starts, since the buffer may be
            /// reused once the write completes.
            /// </summary>
            public override void BeginWrite(byte[] buffer, int offset, int count, FileIoEventHandler onWriteComplete, object cookie)
            {
                ToCache(w => w.Write(buffer, offset, count));
                base.BeginWrite(buffer, offset, count, onWriteComplete, cookie);
            }

            public override void Seek(long offset)
            {
                base.Seek(offset);
                ToCache(w => w.Seek(offset));
            }

            public override void Close()
            {
                base.Close();
                ToCache(w => w.Close());
                DropWriter();
            }

            public override void Close(Action<IoStatus> onCloseStreamComplete)
            {
                base.Close(status =>
                {
                    if (status.IsSuccess)
                    {
                        ToCache(w => w.Close());
                    }
                    DropWriter();
                    onCloseStreamComplete(status);
                });
            }

            public override void Dispose()
            {
                base.Dispose();
                DropWriter();
            }

            private void ToCache(Action<IBranchReflectorCacheWriter> action)
            {
                var current = writer;
                if (current == null)
                {
                    return;
                }
                try
                {
                    action(current);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Warn(string.Format("Unable to add {0} to the branch reflector cache", path), e);
                    DropWriter();
                }
            }

            private void DropWriter()
            {
                var current = writer;
                writer = null;
                if (current != null)
                {
                    current.Dispose();
                }
            }
        }
    }
}
