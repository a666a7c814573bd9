/*
 * Asks the server for an object by name alone and returns it to the caller deserialized from XML
 * into the given runtime type. The overrides give the RequestServerObjectHandler base the
 * GetCvdObject call, an error text and the success and error outcomes. Both outcomes use one
 * callback, which receives a null object on error.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Net.Client;

namespace Ralsalia.Agent.Handlers
{
    public class RequestCvdObjectHandler : RequestServerObjectHandler
    {
        private readonly string objectName;
        private readonly Type objectType;
        private readonly Action<ServerError, object> callback;

        public RequestCvdObjectHandler(long requestId, string objectName, Type objectType, Action<ServerError, object> callback, IRequestHandlerEnvironment environment)
            : base(requestId, environment)
        {
            this.objectName = objectName;
            this.objectType = objectType;
            this.callback = callback;
        }

        protected override void TriggerServer(IRequestHandlerEnvironment env, long req)
        {
            env.Server.GetCvdObject(req, objectName);
        }

        protected override string GetServerTriggerError()
        {
            return "Error processing GetCvdObject request.";
        }

        protected override void HandleError(ServerError status)
        {
            callback(status, null);
        }

        protected override void HandleComplete(ServerError status, Common.FileSystem.MemoryBasedStream dataStream)
        {
            object obj;

            try
            {
                // The whole received stream is copied to a byte array before it is parsed as XML
                // text into objectType.
                var reader = new StreamReader(new MemoryStream(dataStream.ToByteArray()));
                obj = XmlUtils.XmlDeserializeObject(reader, objectType);
            }
            catch (Exception e)
            {
                // Fatal exceptions are rethrown before the callback runs, so the caller gets no
                // notice of them. Other failures reach the callback as InternalError and are then
                // rethrown as well.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                HandleError(ServerError.InternalError);
                throw;
            }

            callback(status, obj);
        }
    }
}
