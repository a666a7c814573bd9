/*
 * Receives a single incoming meta-file transfer stream and writes it into a file stream that a
 * subclass supplies through GetFileStream, with CleanupOnStart covering the case where no stream
 * was ever created. A private state moves from Start to CreatedStream in CreateStream and to
 * ClosedStream either on the last progress update or in CleanUp. The expected order is
 * CreateStream, then GetStream and UpdateStreamProgress until isLast, then OnComplete. OnComplete
 * runs once, closes anything still open and reports the final status through the completion
 * callback.
 */
using System;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer
{
  public abstract class MetaFileStreamManager : IStreamManager
  {
    private static readonly ILogger logger = LogFactory.GetLogger(typeof(MetaFileStreamManager));
    /// <summary>
    /// Receives the final status exactly once per manager, guarded by onCompleteCalled.
    /// </summary>
    private readonly Action<ServerError> completionCallback;
    private readonly IChunkStoreCache chunkCache;
    private enum State { Start, CreatedStream, ClosedStream }
    /// <summary>
    /// Only moves forward: Start, then CreatedStream, then ClosedStream; CleanUp can jump straight
    /// from Start to ClosedStream.
    /// </summary>
    private State state = State.Start;
    /// <summary>
    /// Defaults to 0, but GetStream and UpdateStreamProgress also require CreatedStream, so a
    /// caller asking for stream 0 before CreateStream is still rejected.
    /// </summary>
    private int transferStreamId = default(int);
    private ITransferStream transferStream = null;
    /// <summary>
    /// Incremented with Interlocked, so the first OnComplete sees 1 and any later or concurrent
    /// call sees more than 1 and returns early.
    /// </summary>
    private int onCompleteCalled = 0;

    protected MetaFileStreamManager(Action<ServerError> callback, IChunkStoreCache chunkCache)
    {
      this.completionCallback = callback;
      this.chunkCache = chunkCache;
    }

    protected abstract IFileStream GetFileStream();
    protected abstract void CleanupOnStart();

    public ServerError CreateStream(int streamId, TransferStreamInfo streamInfo, IXmitTarget responseCallback)
    {
      // Rejects a second stream while one is open; a patch stream builds a block-diff receiver
      // over the subclass file stream, and any other data stream writes directly through a
      // FileStreamAdapter.
      if (!streamInfo.IsStreamTypeData())
        throw new InvalidOperationException("can't open stream, only file stream is allowed in this context. stream ID was: " + streamId);

      if (state == State.CreatedStream)
        throw new InvalidOperationException("Meta stream manager only supports a single stream and CreateStream was called more than once.");

      if (streamInfo.IsStreamTypePatch())
        transferStream = PrepareBlockDiffReceiverStream(streamInfo, responseCallback);
      else
        transferStream = new FileStreamAdapter(GetFileStream(), streamInfo);

      transferStreamId = streamId;
      state = State.CreatedStream;
      return ServerError.Success;
    }

    public ITransferStream GetStream(int streamId)
    {
      if (state == State.CreatedStream && transferStreamId == streamId)
        return transferStream;

      throw new InvalidOperationException("tried to get stream with unknown ID: " + streamId);
    }

    public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast)
    {
      if (state != State.CreatedStream || transferStreamId != streamId)
        throw new InvalidOperationException("tried to update progress on an unknown stream: " + streamId);
      
      // On the last update the stream is closed normally, and the state moves to ClosedStream
      // before ValidateSignature runs, so if validation throws, a later CleanUp treats the stream
      // as already closed.
      if (isLast)
      {
        transferStream.Close(false);
        state = State.ClosedStream;
        transferStream.ValidateSignature();
        transferStream = null;
      }
    }

    /// <summary>
    /// Nothing is done here, because closing happens in UpdateStreamProgress on the last update or
    /// in CleanUp.
    /// </summary>
    public void CloseStream(int streamId)
    {
    }

    public void OnComplete(ServerError status)
    {
      if (Interlocked.Increment(ref this.onCompleteCalled) > 1)
      {
        logger.Debug("Ignoring onComplete, since on complete was called before");
        return;
      }

      // This may happen in cases when a transfer allocated to this manager fails (i.e disconnect) on start.
      if (state != State.ClosedStream)
      {
        // Reaching here with Success means the data never finished, so the status is replaced: for
        // example, Success with state CreatedStream is reported as InternalError, while a failure
        // status is passed through unchanged.
        CleanUp();

        if (status.IsSuccess)
        {
          logger.Error("Reached OnComplete with open stream, expected close on progress update.");
          InvokeCompletionCallback(ServerError.InternalError);
        }
        else
        {
          InvokeCompletionCallback(status);          
        }

        return;
      }

      if (false == status.IsSuccess)
      {
        logger.DebugFormat("reached OnComplete with status {0}.", status);
      }

      InvokeCompletionCallback(status);      
    }

    private void InvokeCompletionCallback(ServerError status)
    {
      try
      {
        // On a non-fatal exception from the callback with a success status, the callback is
        // invoked a second time with InternalError before the original exception is rethrown;
        // fatal exceptions are rethrown at once.
        completionCallback(status);
      }
      catch (Exception e)
      {
        if (e.IsExceptionFatal())
        {
          throw;
        }

        logger.Debug("Completion callback threw an exception", e);
        if (status.IsSuccess)
        {
          completionCallback(ServerError.InternalError);
        }
        throw;
      }
    }

    public void CleanUp()
    {
      try
      {
        // Start hands cleanup to the subclass, CreatedStream aborts the open transfer stream, and
        // ClosedStream has nothing left to close.
        switch (this.state)
        {
          case State.Start:
            logger.Debug("Cleanup closing file stream (network stream not yet opened)");
            CleanupOnStart();
            break;
          case State.CreatedStream:
            logger.DebugFormat("Cleanup closing open stream: {0}", transferStream.Info);
            transferStream.Close(true);
            transferStream = null;
            break;
          default:
            logger.Debug("Cleanup called with nothing to cleanup.");
            break;
        }

        // Reached only when the switch did not throw; a non-fatal exception leaves the state
        // unchanged and is only logged, not rethrown.
        state = State.ClosedStream;
      }
      catch (Exception e)
      {
        if (e.IsExceptionFatal())
        {
          throw;
        }

        logger.Error("encountered exception when trying to close stream", e);
      }
    }

    private ITransferStream PrepareBlockDiffReceiverStream(TransferStreamInfo info, IXmitTarget responseCallback)
    {
      // The receiver gets a NullChunkCacher and a chunk store that depends on whether a chunk
      // cache was given.
      IChunkStore chunkStore = GetSignatureSetChunkStore(info);
      return new BlockDiffReceiverStream(chunkStore, GetFileStream(), new NullChunkCacher(), info, responseCallback, chunkCache);
    }

    private IChunkStore GetSignatureSetChunkStore(TransferStreamInfo info)
    {
      logger.VerboseFormat("Creating file-based chunk store for {0}", info);

      // If cache is available, try getting signature set from cache, and only from file as last resort.
      if (chunkCache != null)
      {
        logger.TraceFormat("Using chunk cache for signature set, info: {0}", info);
        return new CacheBasedChunkStore(chunkCache);
      }

      // Without a cache, the block-diff receiver gets an empty chunk store.
      return new EmptyChunkStore();
    }

    public System.Collections.Generic.IList<string> RemoveSignatureMismatchList(Signature signature, SignatureMismatchType signatureMismatchType)
    {
    	// Signature mismatch lists are not supported by this manager.
    	throw new NotSupportedException();
    }

    public void Flush()
    {
    }

    public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast, Action<Common.FileSystem.IoStatus, Action<Common.FileSystem.IoStatus>, Action<ServerError>> closeCompletionCallback)
    {
      // Progress is applied synchronously, then the close continuation is reported as
      // IoStatus.Success with no-op callbacks.
      UpdateStreamProgress(streamId, bytesWritten, isLast);
      closeCompletionCallback(IoStatus.Success, x => { }, x => { });
    }
  }
}
