using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit
{
    /// <summary>
    /// Keeps the operations that wait for a batch; when a batch completes, each operation whose
    /// every request it answers gets its own answers and leaves the queue.
    /// </summary>
    public class CallbacksManager<TOperationResult> : ICallbacksManager<TOperationResult>
    {
        private readonly object sync = new object();
        private readonly List<KeyValuePair<IList<FileProperties>, Action<IDictionary<FileProperties, TOperationResult>>>> waiting =
            new List<KeyValuePair<IList<FileProperties>, Action<IDictionary<FileProperties, TOperationResult>>>>();

        public void AddWaitingOperation(IList<FileProperties> requests, Action<IDictionary<FileProperties, TOperationResult>> onComplete)
        {
            lock (sync)
            {
                waiting.Add(new KeyValuePair<IList<FileProperties>, Action<IDictionary<FileProperties, TOperationResult>>>(requests, onComplete));
            }
        }

        public void OnOperationComplete(IDictionary<FileProperties, TOperationResult> operationResult)
        {
            List<KeyValuePair<IList<FileProperties>, Action<IDictionary<FileProperties, TOperationResult>>>> answered;
            lock (sync)
            {
                answered = waiting.Where(operation => operation.Key.All(operationResult.ContainsKey)).ToList();
                waiting.RemoveAll(answered.Contains);
            }
            foreach (var operation in answered)
            {
                operation.Value(operation.Key.Distinct().ToDictionary(request => request, request => operationResult[request]));
            }
        }
    }

    /// <summary>
    /// Creates plain callbacks managers for the exist, read and write batches.
    /// </summary>
    public class DefaultCallbacksManagerCreator : ICallbackManagerCreator
    {
        public ICallbacksManager<bool> CreateExistCallbackManager()
        {
            return new CallbacksManager<bool>();
        }

        public ICallbacksManager<byte[]> CreateReadCallbackManager()
        {
            return new CallbacksManager<byte[]>();
        }

        public ICallbacksManager<bool> CreateWriteCallbackManager()
        {
            return new CallbacksManager<bool>();
        }
    }
}
