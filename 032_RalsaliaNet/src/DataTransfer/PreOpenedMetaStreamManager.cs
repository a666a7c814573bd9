using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.DataTransfer
{
  /// <summary>
  /// A MetaFileStreamManager that receives an already opened file stream.
  /// This manager will close the underlining file stream as part of the clean-up against a fully opened streamer.
  /// </summary>
  public class PreOpenedMetaStreamManager : MetaFileStreamManager
  {
    /// <summary>
    /// Owned by this manager: it closes this stream when cleanup runs before any transfer stream
    /// was created.
    /// </summary>
    private readonly IFileStream fileStream;

    public PreOpenedMetaStreamManager(IFileStream fileStream,
                                      Action<ServerError> callback, IChunkStoreCache chunkCache) : base(callback, chunkCache)
    {
      this.fileStream = fileStream;
    }

    protected override IFileStream GetFileStream()
    {
      return this.fileStream;
    }

    /// <summary>
    /// Nothing else has taken the stream yet in this state, so closing it here prevents a leaked
    /// handle.
    /// </summary>
    protected override void CleanupOnStart()
    {
      this.fileStream.Close();
    }
  }
}
