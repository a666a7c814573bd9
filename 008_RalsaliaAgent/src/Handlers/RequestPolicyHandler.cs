/*
 * Asks the server for the desktop policy matching a policy identifier and returns it to the caller
 * as a DesktopPolicy parsed from XML. The overrides give the RequestServerObjectHandler base the
 * GetPolicy call, an error text and the two outcomes. Failures and successes both use one
 * callback, which gets null in place of the policy on error.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;

namespace Ralsalia.Agent.Handlers
{
    public class RequestPolicyHandler : RequestServerObjectHandler
    {
        private readonly PolicyIdentifier policyIdentifier;
        private readonly Action<ServerError, DesktopPolicy> callback;

        public RequestPolicyHandler(long requestId, PolicyIdentifier policyIdentifier, Action<ServerError, DesktopPolicy> callback, IRequestHandlerEnvironment environment)
            : base(requestId, environment)
        {
            this.policyIdentifier = policyIdentifier;
            this.callback = callback;
        }

        protected override void TriggerServer(IRequestHandlerEnvironment env, long req)
        {
            // The policy identifier given at construction selects which policy the server returns.
            env.Server.GetPolicy(req, policyIdentifier);
        }

        protected override string GetServerTriggerError()
        {
            return "Error processing GetPolicy request.";
        }

        protected override void HandleError(ServerError status)
        {
            callback(status, null);
        }

        protected override void HandleComplete(ServerError status, Common.FileSystem.MemoryBasedStream dataStream)
        {
            DesktopPolicy policyObj;

            try
            {
                // The data is copied to a byte array and read as text before typed XML
                // deserialization into DesktopPolicy.
                var reader = new StreamReader(new MemoryStream(dataStream.ToByteArray()));
                policyObj = XmlUtils.XmlDeserializeObject<DesktopPolicy>(reader);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate with no callback. Other failures report InternalError
                // with a null policy and are then rethrown.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                HandleError(ServerError.InternalError);
                throw;
            }

            callback(status, policyObj);
        }
    }
}
