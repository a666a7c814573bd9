using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A batch store (SIS2) that remembers which entries it was found to hold, so each is asked
    /// for once. Given a manifest, it asks in the background, in batches, for the entries the
    /// manifest names (its files' data and meta data), before they are needed.
    /// </summary>
    public class ManifestBasedCachingFileSystem : IBatchFileSystem
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManifestBasedCachingFileSystem));
        private const int PrefetchBatchSize = 1000;

        private readonly IBatchFileSystem fileSystem;
        private readonly HashSet<KeyValuePair<Signature, FileType>> existing = new HashSet<KeyValuePair<Signature, FileType>>();

        public ManifestBasedCachingFileSystem(IBatchFileSystem fileSystem, IThreadUtils threadUtils)
            : this(fileSystem, threadUtils, null)
        {
        }

        public ManifestBasedCachingFileSystem(IBatchFileSystem fileSystem, IThreadUtils threadUtils, IStreamingManifest manifest)
        {
            this.fileSystem = fileSystem;
            if (manifest != null)
            {
                threadUtils.QueueWorkItem(() => Prefetch(manifest));
            }
        }

        private static KeyValuePair<Signature, FileType> Key(FileProperties properties)
        {
            return new KeyValuePair<Signature, FileType>(properties.signature, properties.type);
        }

        private bool IsKnown(FileProperties properties)
        {
            lock (existing)
            {
                return existing.Contains(Key(properties));
            }
        }

        private void Remember(IEnumerable<FileProperties> found)
        {
            lock (existing)
            {
                foreach (FileProperties properties in found)
                {
                    existing.Add(Key(properties));
                }
            }
        }

        private void Prefetch(IStreamingManifest manifest)
        {
            try
            {
                var batch = new List<FileProperties>();
                foreach (ManifestNode node in manifest)
                {
                    if (ManifestUtils.IsContentMeta(node.Content))
                    {
                        batch.Add(FileProperties.MetaData(node.MetaSignature));
                    }
                    var file = node as FileEntry;
                    if (file != null && ManifestUtils.IsContentData(node.Content))
                    {
                        batch.Add(new FileProperties { signature = file.DataSignature, size = file.Size, type = FileType.PlainData });
                    }
                    if (batch.Count >= PrefetchBatchSize)
                    {
                        BatchExists(batch);
                        batch = new List<FileProperties>();
                    }
                }
                BatchExists(batch);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                logger.Warn("Failed to learn which of the manifest's entries the store holds", e);
            }
        }

        public IList<FileProperties> BatchExists(IList<FileProperties> fileProperties)
        {
            List<FileProperties> known = fileProperties.Where(IsKnown).ToList();
            List<FileProperties> unknown = fileProperties.Where(p => !IsKnown(p)).ToList();
            if (unknown.Count > 0)
            {
                IList<FileProperties> found = fileSystem.BatchExists(unknown);
                Remember(found);
                known.AddRange(found);
            }
            return known;
        }

        public void BatchExistsAsync(ExistFileObject files)
        {
            List<FileProperties> unknown = files.data.Where(p => !IsKnown(p)).ToList();
            fileSystem.BatchExistsAsync(new ExistFileObject(unknown, results =>
            {
                Remember(results.Where(r => r.Value).Select(r => r.Key));
                files.OnComplete(files.data.Distinct().ToDictionary(p => p, p => IsKnown(p)));
            }));
        }

        public IList<FileProperties> BatchWrite(IDictionary<FileProperties, byte[]> files)
        {
            return fileSystem.BatchWrite(files);
        }

        public void BatchWriteAsync(WriteFileObject files)
        {
            fileSystem.BatchWriteAsync(files);
        }

        public IDictionary<FileProperties, byte[]> BatchRead(IList<FileProperties> files)
        {
            return fileSystem.BatchRead(files);
        }

        public void BatchReadAsync(ReadFileObject files)
        {
            fileSystem.BatchReadAsync(files);
        }

        public void Flush()
        {
            fileSystem.Flush();
        }

        public void RefreshConnection()
        {
            fileSystem.RefreshConnection();
        }
    }
}
