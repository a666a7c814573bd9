/*
 * Uploads one object to the server under a name by serializing it to XML bytes and giving them to
 * the transfer machinery of SimpleUploadControllerBase. CreateSingleObjectSupplier wraps those
 * bytes in a SingleObjectSupplier, which reports completion to the base's OnTransferComplete and
 * uses the chunk hash enumerator cache. NotifyServer sends SetCvdObject with the request id and
 * object name.
 */
using System;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.Handlers
{
    public class SetCvdObjectController : SimpleUploadControllerBase, IDataResponseHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SetCvdObjectController));

        private readonly string objectName;
        private readonly object cvdObject;
        private readonly IChunkHashEnumeratorCache chunkHashEnumeratorCache;

        public SetCvdObjectController(long requestId, string objectName, object cvdObject, IRequestHandlerEnvironment environment, IChunkHashEnumeratorCache chunkHashEnumeratorCache, Action<ServerError> callback)
            : base(requestId, callback, environment)
        {
            this.objectName = objectName;
            this.cvdObject = cvdObject;
            this.chunkHashEnumeratorCache = chunkHashEnumeratorCache;
            logger.DebugFormat("Setting Cvd Object {0}, request-id: {1}", objectName, requestId);
        }

        protected override void CreateSingleObjectSupplier()
        {
            // The object is serialized at this point into a separate byte array, so later changes
            // to cvdObject do not alter what is sent.
            var objectData = CreateObjectData(cvdObject);

            var optimizationOptions = new AgentOptimizationOptions();

            // The supplier gets default agent optimization options and null for its fourth
            // argument.
            singleStreamSupplier = new SingleObjectSupplier(objectData, objectName, optimizationOptions, null, OnTransferComplete, chunkHashEnumeratorCache);
        }

        protected override void NotifyServer()
        {
            environment.Server.SetCvdObject(requestId, objectName);
        }

        private static byte[] CreateObjectData(object cvdObject)
        {
            byte[] objectData;
            using (var stream = new MemoryStream())
            {
                XmlUtils.XmlSerializeObject(cvdObject, new StreamWriter(stream));
                // ToArray is taken inside the using block, before the MemoryStream is disposed.
                // ToArray returns all written bytes, whatever the stream position is.
                objectData = stream.ToArray();
            }
            return objectData;
        }
    }
}
