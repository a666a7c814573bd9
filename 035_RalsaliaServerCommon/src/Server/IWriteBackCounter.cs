/*
 * Byte counters per container, kept apart by upload or download through isUpload. Each increment
 * carries its byte count, a last-block flag and the caller's time, and ContainerFinalizeCount
 * closes the count for one direction.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;

namespace Ralsalia.Server.Common.Server
{
    public interface IWriteBackCounter
    {
        /// <summary>
        /// This overload also takes the IRemoteAgent involved in the transfer.
        /// </summary>
        void ContainerIncrementDoneCount(ContainerId containerId, bool isUpload, long byteCount, bool isLastBlock, DateTime now, IRemoteAgent agent);
        void ContainerIncrementDoneCount(ContainerId containerId, bool isUpload, long byteCount, bool isLastBlock, DateTime now);
        void ContainerFinalizeCount(ContainerId containerId, bool isUpload, DateTime now);
    }
}
