/*
 * Completion handler that clears the request's state on the connector for every outcome, success
 * included, and logs the result once clearing finishes.
 */
using Ralsalia.Common;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.RequestStates
{
    internal class RequestCleaner : RequestCompletion
    {
        public RequestCleaner(IServerConnector context, long requestId, string operationName)
            : base(context, requestId, operationName)
        {
        }

        public override void OnComplete(ServerError status)
        {
            context.ClearRequestState(requestId, () => ReportCompletion(status));
        }
    }
}
