/*
 * Supplies exactly one transfer stream to a sender, reports progress through an optional item
 * callback and reports the final status once. The stream is closed normally when the last progress
 * update arrives. If OnComplete comes first, the stream is closed in the cleanup form so that the
 * stream and its file handle are released. Status and WasCompleted let callers inspect the result
 * afterwards.
 */
using System;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
  public class SingleStreamSupplier : IStreamSupplier
  {
    private static readonly ILogger logger = LogFactory.GetLogger(typeof(SingleStreamSupplier));
    /// <summary>
    /// Set to null after it is closed; a later GetCurrentStream then hands null to its callback.
    /// </summary>
    protected ITransferStream streamToSend;
    private readonly Action<long, bool> itemCallback;
    private readonly Action<ServerError> completionCallback;
    /// <summary>
    /// Incremented with Interlocked, so only the first OnComplete proceeds.
    /// </summary>
    private int onCompleteCount = 0;

    public SingleStreamSupplier(ITransferStream stream, Action<long, bool> itemCallback, Action<ServerError> completionCallback)
    {
      this.streamToSend = stream;
      Status = ServerError.Success;
      this.itemCallback = itemCallback;
      this.completionCallback = completionCallback;
    }

    public void GetCurrentStream(Action<ITransferStream> callback)
    {
      callback(this.streamToSend);
    }

    public void UpdateStreamProgress(ITransferStream transferStream, long bytesSent, bool isLast)
    {
      // The check is by reference identity, so an equal but different stream object is rejected.
      if (!object.ReferenceEquals(this.streamToSend, transferStream))
        throw new ArgumentException("The given stream was not the owned by this supplier.");

      // itemCallback is optional; it receives the byte count and the last flag before the stream
      // is closed.
      if (itemCallback != null)
        itemCallback(bytesSent, isLast);

      if (isLast)
      {
        this.streamToSend.Close(false);
        this.streamToSend = null;
      }
    }

    public void OnComplete(ServerError status)
    {
      if (Interlocked.Increment(ref this.onCompleteCount) > 1)
      {
        logger.Debug("Ignoring, since on complete was called before");
        return;
      }

      // Recorded before the callback runs, so Status reflects the reported outcome even if the
      // callback throws.
      Status = status;
      try
      {
        InvokeCompletionCallback(status);
      }
      finally
      {
        // Ensure no leakage of file handles or streams, as this will not happen automatically with this supplier.
        if (this.streamToSend != null)
        {
          this.streamToSend.Close(true);
          this.streamToSend = null;
        }
      }      
    }

    private void InvokeCompletionCallback(ServerError status)
    {
      try
      {        
        // On a non-fatal exception with a success status, the callback is called again with
        // InternalError and the original exception is rethrown; if that second call throws, its
        // exception propagates instead.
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

    public bool WasCompleted
    {
      // Becomes true on the first OnComplete and stays true; repeated calls do not change Status.
      get { return this.onCompleteCount > 0; }
    }

    public ServerError Status { get; private set; }
  }
}
