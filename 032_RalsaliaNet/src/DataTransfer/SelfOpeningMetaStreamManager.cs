/*
 * Meta stream manager that calls a factory for its file stream. The file is opened only when
 * CreateStream needs it, so there is nothing to close if cleanup happens before a stream exists.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.DataTransfer
{
  /// <summary>
  /// A MetaFileStreamManager that opens a file stream per each transfer.
  /// </summary>
  public class SelfOpeningMetaStreamManager : MetaFileStreamManager
  {
    /// <summary>
    /// Invoked on every GetFileStream call.
    /// </summary>
    private readonly Func<IFileStream> fileStreamCreator;

    public SelfOpeningMetaStreamManager(Func<IFileStream> fileStreamCreator,
                                        Action<ServerError> callback, IChunkStoreCache chunkCache) : base(callback, chunkCache)
    {
      this.fileStreamCreator = fileStreamCreator;
    }

    /// <summary>
    /// Each call returns whatever new stream the factory creates.
    /// </summary>
    protected override IFileStream GetFileStream()
    {
      return this.fileStreamCreator();
    }

    /// <summary>
    /// Nothing to close at Start, because no file stream has been requested yet.
    /// </summary>
    protected override void CleanupOnStart()
    {

    }
  }
}
