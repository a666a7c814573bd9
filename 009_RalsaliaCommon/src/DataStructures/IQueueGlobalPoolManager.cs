/*
 * Shared size budget that clients draw from and return to, with a callback for when space becomes
 * available.
 */
using System;

namespace Ralsalia.Common.DataStructures
{
    public interface IQueueGlobalPoolManager
    {
        bool GetDataFromPool(Object clientId, long requiredSize, OnSpaceAvailableInQueue spaceAvailableCallback);
        void ReturnDataToPool(Object clientId, long requiredSize);
    }
}
