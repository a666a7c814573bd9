/*
 * Adapts an IDataHandler to the data-response and response-handler interfaces by passing each of
 * the four calls, with the same arguments, straight to the wrapped handler. It keeps no state of
 * its own, so ordering, threading and error handling all come from the inner handler.
 */
#region

using Ralsalia.Common;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;

#endregion

namespace Ralsalia.Net.DataTransfer
{
    public class SimpleDataResponseHandler : IDataResponseHandler, IResponseHandler
    {
        private readonly IDataHandler innerDataHandler;

        public SimpleDataResponseHandler(IDataHandler innerDataHandler)
        {
            this.innerDataHandler = innerDataHandler;
        }

        /// <summary>
        /// Completion of the whole response and completion of transmission stay separate calls on
        /// the inner handler, unchanged.
        /// </summary>
        public void OnComplete(ServerError status)
        {
            innerDataHandler.OnComplete(status);
        }

        public void OpenStream(int streamId, TransferStreamInfo info, RpcSendEventCallback getNextMessage,
            IXmitTarget responseCallback)
        {
            innerDataHandler.OpenStream(streamId, info, getNextMessage, responseCallback);
        }

        public void StreamBlockArrived(int streamId, byte[] block, bool isLast, RpcSendEventCallback getNextMessage)
        {
            innerDataHandler.StreamBlockArrived(streamId, block, isLast, getNextMessage);
        }

        public void XmitComplete(ServerError status)
        {
            innerDataHandler.XmitComplete(status);
        }
    }
}
