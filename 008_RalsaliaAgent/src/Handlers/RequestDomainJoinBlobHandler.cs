/*
 * Fetches the domain join blob. The base class triggers GetDomainJoinBlob with the request id and
 * collects the reply in memory; this class decodes it as UTF-8 text for the callback, which gets
 * null on any error.
 */
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.Client;
using System;
using System.IO;
using System.Text;

namespace Ralsalia.Agent.Handlers
{
    public class RequestDomainJoinBlobHandler : RequestServerObjectHandler
    {
        private readonly Action<ServerError, string> callback;

        public RequestDomainJoinBlobHandler(long requestId, Action<ServerError, string> callback, IRequestHandlerEnvironment environment) 
            : base(requestId, environment)
        {
            this.callback = callback;
        }

        protected override void TriggerServer(IRequestHandlerEnvironment env, long req)
        {
            env.Server.GetDomainJoinBlob(req);
        }

        protected override string GetServerTriggerError()
        {
            return "Error processing GetDomainJoinBlob request.";
        }

        protected override void HandleError(ServerError status)
        {
            callback(status, null);
        }

        protected override void HandleComplete(ServerError status, MemoryBasedStream dataStream)
        {
            string results;
            try
            {
                StreamReader reader = new StreamReader(new MemoryStream(dataStream.ToByteArray()), Encoding.UTF8);
                results = reader.ReadToEnd();
            }
            catch (Exception e)
            {
                // A fatal exception propagates untouched. Any other decoding failure first reports
                // InternalError with a null blob to the callback and is then rethrown, so the
                // success callback below is skipped.
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                HandleError(ServerError.InternalError);
                throw;
            }
            
            callback(status, results);
        }
    }
}
