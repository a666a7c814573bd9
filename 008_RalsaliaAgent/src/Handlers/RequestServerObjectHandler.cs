/*
 * Base for requests that download one object from the server into memory. Start registers the
 * handler under its request id, builds a memory stream behind a DataHandler whose stream manager
 * calls OnComplete, and asks the subclass to trigger the server. The server's stream messages are
 * then forwarded to that DataHandler. OnComplete unregisters the request and hands either an error
 * or the filled stream to the subclass.
 */
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;
using System;

namespace Ralsalia.Agent.Handlers
{
    public abstract class RequestServerObjectHandler : IDataResponseHandler, IResponseHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RequestServerObjectHandler));

        private readonly long requestId;
        private readonly IRequestHandlerEnvironment environment;
        private IDataHandler dataHandler;
        private MemoryBasedStream dataStream;

        protected abstract void TriggerServer(IRequestHandlerEnvironment env, long req);
        protected abstract string GetServerTriggerError();
        protected abstract void HandleError(ServerError status);
        protected abstract void HandleComplete(ServerError status, MemoryBasedStream dataStream);

        protected RequestServerObjectHandler(long requestId, IRequestHandlerEnvironment environment)
        {
            this.requestId = requestId;
            this.environment = environment;
        }

        public void Start()
        {
            // If the environment refuses the registration, Start returns before creating the
            // stream or asking the server, and the subclass hears nothing.
            if (!environment.RegisterResponseHandler(requestId, this))
                return;

            dataStream = new MemoryBasedStream();
            IStreamManager streamManager = new PreOpenedMetaStreamManager(dataStream, OnComplete, environment.ChunkCache);
            dataHandler = new DataHandler(streamManager, environment.CreateExecutionController(), false);

            try
            {
                TriggerServer(environment, requestId);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                logger.Error(GetServerTriggerError(), e);
                // A non-fatal failure to trigger the server is reported as NetworkError through
                // OnComplete, which unregisters and calls HandleError.
                OnComplete(ServerError.NetworkError);
            }
        }

        /// <summary>
        /// The stream callbacks use dataHandler, which exists only after Start has registered
        /// successfully.
        /// </summary>
        public void OpenStream(int streamId, TransferStreamInfo info, RpcSendEventCallback getNextMessage, IXmitTarget responseCallback)
        {
            dataHandler.OpenStream(streamId, info, getNextMessage, responseCallback);
        }

        public void StreamBlockArrived(int streamId, byte[] block, bool isLast, RpcSendEventCallback getNextMessage)
        {
            dataHandler.StreamBlockArrived(streamId, block, isLast, getNextMessage);
        }

        public void XmitComplete(ServerError status)
        {
            dataHandler.XmitComplete(status);
        }

        public void OnComplete(ServerError status)
        {
            environment.UnregisterResponseHandler(requestId, status);

            if (!status.IsSuccess)
            {
                HandleError(status);
                return;
            }

            // A success without a stream, as when OnComplete is reached without Start having
            // created one, is turned into InternalError.
            if (dataStream == null)
            {
                HandleError(ServerError.InternalError);
                return;
            }

            HandleComplete(status, dataStream);
        }
    }
}
