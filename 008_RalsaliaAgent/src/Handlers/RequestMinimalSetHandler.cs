/*
 * Asks the server for its minimal set and returns it to the caller as an ImageArea parsed from
 * XML. The overrides give the RequestServerObjectHandler base the GetMinimalSet call, which needs
 * no arguments beyond the request id, plus an error text and both outcomes. A single callback
 * receives either the parsed area or null with the failure status.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;

namespace Ralsalia.Agent.Handlers
{
    public class RequestMinimalSetHandler : RequestServerObjectHandler
    {
        private readonly Action<ServerError, ImageArea> callback;

        public RequestMinimalSetHandler(long requestId, Action<ServerError, ImageArea> callback, IRequestHandlerEnvironment environment)
            : base(requestId, environment)
        {
            this.callback = callback;
        }

        protected override void TriggerServer(IRequestHandlerEnvironment env, long req)
        {
            env.Server.GetMinimalSet(req);
        }

        protected override string GetServerTriggerError()
        {
            return "Error processing GetMinimalSet request.";
        }

        protected override void HandleError(ServerError status)
        {
            callback(status, null);
        }

        protected override void HandleComplete(ServerError status, Common.FileSystem.MemoryBasedStream dataStream)
        {
            ImageArea miniImgArea;

            try
            {
                // The data is copied into a byte array and read as text for the typed XML
                // deserializer.
                var reader = new StreamReader(new MemoryStream(dataStream.ToByteArray()));
                miniImgArea = XmlUtils.XmlDeserializeObject<ImageArea>(reader);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate without a callback. Any other failure first reports
                // InternalError with a null area and is then rethrown.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                HandleError(ServerError.InternalError);
                throw;
            }

            callback(status, miniImgArea);
        }
    }
}
