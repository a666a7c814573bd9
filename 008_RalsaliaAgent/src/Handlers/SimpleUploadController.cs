/*
 * Uploads one file to the server through a prepare-then-transfer exchange. Start captures the
 * server channel, lets the subclass build the object supplier, wraps it in a DataHandler for
 * stream messages from the server, registers itself under the request id and lets the subclass
 * notify the server. For SimpleUploadController that notice is PrepareSimpleUpload. Its reply
 * arrives at OnPrepareResponse, which sends SimpleUpload with the token and calls OnStarted to
 * begin pushing blocks. Transfer failures end the request through OnTransferComplete, and
 * OnComplete unregisters and invokes the callback at most once.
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
    public abstract class SimpleUploadControllerBase : IResponseHandler
    {
        protected readonly long requestId;
        protected readonly IRequestHandlerEnvironment environment;
        protected SingleObjectSupplier singleStreamSupplier;
        private readonly Action<ServerError> callback;
        private IRemoteServerChannel server;
        private IDataResponseHandler signatureResponseHandler;
        /// <summary>
        /// Lets only the first OnComplete unregister and notify; later calls only log.
        /// </summary>
        private readonly OneTimeCounter oneTimeCounter;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SimpleUploadControllerBase));

        protected abstract void CreateSingleObjectSupplier();
        protected abstract void NotifyServer();

        protected SimpleUploadControllerBase(long requestId, Action<ServerError> callback, 
            IRequestHandlerEnvironment environment)
        {
            this.requestId = requestId;
            this.callback = callback;
            this.environment = environment;

            oneTimeCounter = new OneTimeCounter();
        }

        public void Start()
        {
            logger.DebugFormat("Starting CVD object request, request id: {0}.", requestId);
            // The channel read here is reused by OnStarted for the transfer. When it is null, the
            // callback gets NetworkError directly: the handler does not register, OnComplete does
            // not run and exceptions from the callback are not caught.
            server = environment.Server;
            if (server == null)
            {
                logger.Trace("Received set CVD object request - but connection is lost");
                callback(ServerError.NetworkError);
                return;
            }

            try
            {
                CreateSingleObjectSupplier();
                signatureResponseHandler = new DataHandler(singleStreamSupplier, environment.CreateExecutionController(), false);

                // Registration comes after the supplier and data handler exist, so stream messages
                // routed to this handler find them. The return value of the registration is not
                // checked.
                environment.RegisterResponseHandler(requestId, this);

                NotifyServer();
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                logger.Error(string.Format("Error processing SetCvdObject request {0}.", requestId), e);
                // Any non-fatal exception in this block, including one from NotifyServer, ends the
                // request with InternalError through OnComplete.
                OnComplete(ServerError.InternalError);
            }
        }

        public void OnStarted(ServerError status)
        {
            if (!status.IsSuccess)
            {
                logger.ErrorFormat("Error starting SetCvdObject transaction on the server: {0}", status);
                OnComplete(status);
                return;
            }

            logger.DebugFormat("Starting transfer for request-id {0}.", requestId);
            try
            {
                // The transferer reads from the same supplier that the DataHandler wraps, sends
                // through ClientToServerXmit with this request id and uses the environment's
                // XmitBlockSize.
                DataTransferer dataTransferer = new DataTransferer(singleStreamSupplier, environment.XmitBlockSize,
                    new ClientToServerXmit(server, requestId));
                dataTransferer.BeginTransferNextBlock();
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                logger.Error(string.Format("Error sending CVD object {0}.", requestId), e);
                OnComplete(ServerError.InternalError);
            }
        }

        /// <summary>
        /// A successful transfer does not finish the request. Only failures are turned into a
        /// completion here; success is left to a later OnComplete.
        /// </summary>
        protected void OnTransferComplete(ServerError status)
        {
            if (status.IsSuccess)
            {
                return;
            }
            OnComplete(status);
        }

        public void OpenStream(int streamId, TransferStreamInfo info, RpcSendEventCallback getNextMessage,
            IXmitTarget responseCallback)
        {
            signatureResponseHandler.OpenStream(streamId, info, getNextMessage, responseCallback);
        }

        public void StreamBlockArrived(int streamId, byte[] block, bool isLast, RpcSendEventCallback getNextMessage)
        {
            signatureResponseHandler.StreamBlockArrived(streamId, block, isLast, getNextMessage);
        }

        public void XmitComplete(ServerError status)
        {
            signatureResponseHandler.XmitComplete(status);
        }

        public void OnComplete(ServerError status)
        {
            logger.DebugFormat("SetCvdObject finished with status {0}", status);
            if (!oneTimeCounter.IsFirstTime())
                return;

            environment.UnregisterResponseHandler(requestId, status);
            NotifyCallback(status);
        }

        /// <summary>
        /// Exceptions from the callback are logged as warnings and swallowed, so they never reach
        /// the caller of OnComplete.
        /// </summary>
        private void NotifyCallback(ServerError status)
        {
            try
            {
                callback(status);
            }
            catch (Exception e)
            {
                logger.Warn("Unhandled error during calback invoke.", e);
            }
        }
    }

    public class SimpleUploadController : SimpleUploadControllerBase, IDataResponseHandler, IPrepareHandler
    {
        private readonly IFileOpener fileOpener;
        private readonly string filename;
        private readonly long token;

        public SimpleUploadController(long requestId, IRequestHandlerEnvironment environment,
                                IFileOpener fileOpener, 
                                string filename, long token, Action<ServerError> callback) 
                                : base(requestId, callback, environment)
        {
            this.fileOpener = fileOpener;
            this.filename = filename;
            this.token = token;
        }

        protected override void CreateSingleObjectSupplier()
        {
            // The token is passed as text alongside the file name, and block diffing is disabled
            // in the options.
            singleStreamSupplier = new SingleObjectSupplier(fileOpener, filename, token.ToString(),
                                        new AgentOptimizationOptions {EnableBlockDiff = false},
                                        null, OnTransferComplete, null);
        }

        protected override void NotifyServer()
        {
            environment.Server.PrepareSimpleUpload(requestId);
        }

        /// <summary>
        /// The manifestExists flag is ignored. On success SimpleUpload is sent before OnStarted
        /// starts the transfer; on failure OnStarted ends the request with the same status.
        /// </summary>
        public void OnPrepareResponse(ServerError status, bool manifestExists)
        {
            if (status.IsSuccess)
                environment.Server.SimpleUpload(requestId, token);

            OnStarted(status);
        }
    }
}
