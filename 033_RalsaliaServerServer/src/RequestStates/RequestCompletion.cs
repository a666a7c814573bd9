/*
 * Logs the outcome of a server-to-client file transfer. On failure, OnComplete first asks the
 * connector to clear the request's state and logs from that call's callback. On success, it logs
 * straight away and leaves the state in place. Subclasses can override OnComplete and reuse
 * ReportCompletion.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.RequestStates
{
    internal class RequestCompletion
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RequestCompletion));

        protected readonly IServerConnector context;
        protected readonly long requestId;
        protected readonly string operationName;


        public RequestCompletion(IServerConnector context, long requestId, string operationName)
        {
            this.context = context;
            this.requestId = requestId;
            this.operationName = operationName;
        }

        public virtual void OnComplete(ServerError status)
        {
            // The connector receives logging as a callback, so a failure is logged only after
            // clearing has run.
            if (!status.IsSuccess)
            {
                context.ClearRequestState(requestId, () => ReportCompletion(status)); 
            }
            else
            {
                ReportCompletion(status);
            }
        }

        protected void ReportCompletion(ServerError status)
        {
            if (!status.IsSuccess)
            {
                logger.InfoFormat("File transfer from server to client failed on {0}.", operationName);
            }
            else
            {
                logger.InfoFormat("File transfer from server to client completed successfully on {0}.", operationName);
            }
        }
    }
}
