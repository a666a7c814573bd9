using System.Collections.Generic;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// The memory that execution queues share: a queue takes space for each task it holds and
    /// returns it once the task has run. All queues together hold at most the pool size, and each
    /// queue at most the size per client. A request that does not fit waits; once returned space
    /// lets it fit, the space is taken for it and its callback runs on the thread pool.
    /// </summary>
    public class ExecutionQueueGlobalMemoryPool : IQueueGlobalPoolManager
    {
        private sealed class Request
        {
            public object ClientId;
            public long Size;
            public OnSpaceAvailableInQueue Callback;
        }

        private readonly long poolSize;
        private readonly long sizePerClient;
        private readonly Dictionary<object, long> usedByClient = new Dictionary<object, long>();
        private readonly List<Request> waiting = new List<Request>();
        private long used;

        public ExecutionQueueGlobalMemoryPool(long poolSize, long sizePerClient)
        {
            this.poolSize = poolSize;
            this.sizePerClient = sizePerClient;
        }

        public bool GetDataFromPool(object clientId, long requiredSize, OnSpaceAvailableInQueue spaceAvailableCallback)
        {
            lock (this)
            {
                if (TryTake(clientId, requiredSize))
                {
                    return true;
                }
                waiting.Add(new Request { ClientId = clientId, Size = requiredSize, Callback = spaceAvailableCallback });
                return false;
            }
        }

        public void ReturnDataToPool(object clientId, long requiredSize)
        {
            List<Request> granted;
            lock (this)
            {
                long clientUsed;
                usedByClient.TryGetValue(clientId, out clientUsed);
                used -= requiredSize;
                usedByClient[clientId] = clientUsed - requiredSize;
                if (clientUsed == requiredSize)
                {
                    usedByClient.Remove(clientId);
                }
                granted = waiting.FindAll(request => TryTake(request.ClientId, request.Size));
                waiting.RemoveAll(granted.Contains);
            }
            foreach (Request request in granted)
            {
                ThreadUtils.QueueWorkItem(request.Callback.Invoke, request.Size);
            }
        }

        private bool TryTake(object clientId, long size)
        {
            long clientUsed;
            usedByClient.TryGetValue(clientId, out clientUsed);
            if (used + size > poolSize || clientUsed + size > sizePerClient)
            {
                return false;
            }
            used += size;
            usedByClient[clientId] = clientUsed + size;
            return true;
        }
    }
}
