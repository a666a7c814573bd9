/*
 * Asks the server for a named object belonging to one image and returns it to the caller as an
 * instance of the requested runtime type, parsed from XML. The overrides give the
 * RequestServerObjectHandler base the server call, an error text and handling for both outcomes.
 * Success and failure both end in the same callback, which gets a null object on error.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;

namespace Ralsalia.Agent.Handlers
{
    public class RequestBiObjectHandler : RequestServerObjectHandler
    {
        private readonly string objectName;
        private readonly Type objectType;
        private readonly ImageIdentifier imageId;
        private readonly Action<ServerError, object> callback;

        public RequestBiObjectHandler(long requestId, string objectName, Type objectType, ImageIdentifier imageId, Action<ServerError, object> callback, IRequestHandlerEnvironment environment)
            : base(requestId, environment)
        {
            this.objectName = objectName;
            this.imageId = imageId;
            this.objectType = objectType;
            this.callback = callback;
        }

        protected override void TriggerServer(IRequestHandlerEnvironment env, long req)
        {
            // The image identifier is sent along with the name, which is what separates this
            // request from GetCvdObject.
            env.Server.GetBiObject(req, objectName, imageId);
        }

        protected override string GetServerTriggerError()
        {
            return "Error processing GetBiObject request.";
        }

        protected override void HandleError(ServerError status)
        {
            callback(status, null);
        }

        protected override void HandleComplete(ServerError status, MemoryBasedStream dataStream)
        {
            object obj;

            try
            {
                // The received data is copied into a byte array and read as text, then
                // deserialized into objectType.
                var reader = new StreamReader(new MemoryStream(dataStream.ToByteArray()));
                obj = XmlUtils.XmlDeserializeObject(reader, objectType);
            }
            catch (Exception e)
            {
                // After ReThrowExceptionIfFatal, the callback is given InternalError and a null
                // object, and the original exception is then rethrown, so the caller is notified
                // and the exception still propagates.
                ExceptionUtils.ReThrowExceptionIfFatal(e);
                HandleError(ServerError.InternalError);
                throw;
            }

            // The server's own success status is passed on with the parsed object.
            callback(status, obj);
        }
    }
}
