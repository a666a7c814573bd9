using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// The empty dedup index of a download that must not read back from its target: reading
    /// through it is refused, and it keeps no state to tear down.
    /// </summary>
    public class EmptyWriteOnlyDedupIndex : EmptyDedupIndex, IStatefulDedupIndex
    {
        public EmptyWriteOnlyDedupIndex(IFileCreator fileCreator)
            : base(fileCreator)
        {
        }

        public override DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            throw new InvalidOperationException("Read operation is not allowed for a write-only dedup index");
        }

        public override IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            throw new InvalidOperationException("OpenStream operation is not allowed for a write-only dedup index");
        }

        public override IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            throw new InvalidOperationException("OpenFileRead operation is not allowed for a write-only dedup index");
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            throw new InvalidOperationException("GetMetadata operation is not allowed for a write-only dedup index");
        }

        public void TearDown()
        {
        }
    }
}
