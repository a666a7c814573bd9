/*
 * Adds to the response handler: raising and lowering priority by stream name, CleanUp and
 * Terminate that report through an AbortCompletedCallback, and a queue dump to a logger under a
 * contextId.
 */
using Ralsalia.Common;
using Ralsalia.Net.Transport;
using Ralsalia.Net.Client;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Net.Handlers;

namespace Ralsalia.Net.DataTransfer
{
    public interface IDataHandler : IDataResponseHandler
    {
        void BoostPriority(string streamName);

        void UnboostPriority(string streamName);

        void CleanUp(bool forceSync, AbortCompletedCallback callback);

        void Terminate(AbortCompletedCallback callback);

        void DumpQueueContent(ILogger aLogger, long contextId);
    }
}
