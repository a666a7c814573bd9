/*
 * Declares the server's database update operations. Each one takes an open NHibernate session as
 * its first argument, so the caller supplies the unit of work they run in. They cover image
 * versions and pending upload commits, device connection state, transfer progress, container
 * download time, batched transfer counters, connected client lists, network traffic statistics,
 * pending state and per-server statistics such as uptime, CPU and memory.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Server.Database
{
    public interface IServerStorageOperations
    {
        void UpdatePvd(NHibernate.ISession s, Pvd aPvd, ImageVersion version);
        void AddPendingCommit(
            NHibernate.ISession s, Pvd aPvd, EndPointImageInfo endPointImgInfo, bool isCommittingUpload);
        UploadCommit ResetCvdPendingCommit(NHibernate.ISession s, Pvd aCvd, bool commit);
        void DeletePendingCommit(NHibernate.ISession s, UploadCommit uploadCommit);

        Container UpdateDeviceConnectStatus(
            NHibernate.ISession s, ContainerId containerId, ContainerState attributes, int? serverId);

        /// <summary>
        /// Records files and bytes done against their totals, for the direction given by isUpload.
        /// </summary>
        void UpdateTransferProgress(
            NHibernate.ISession session, 
            ContainerId containerId,
            long totalFileDone,
            long totalFileCount,
            long totalByteDone,
            long totalByteCount,
            bool isUpload);

        /// <summary>
        /// Overload that records a single progress value instead of file and byte totals.
        /// </summary>
        void UpdateTransferProgress(NHibernate.ISession session, ContainerId containerId, long progress);
        void UpdateStatusAndTransferProgress(NHibernate.ISession session, ContainerId containerId, DesktopServiceStatus status);

        void UpdateContainerDownloadTime(NHibernate.ISession s, ContainerId containerId);
        /// <summary>
        /// Its dictionary has the same shape as the batches WriteBackCounter hands to its flush
        /// callback, one CounterInfo per container.
        /// </summary>
        void BatchUpdateCounters(NHibernate.ISession session, IDictionary<ContainerId, CounterInfo> infos);

        void UpdateContainerConnectedClients(NHibernate.ISession session, ContainerId containerId, long[] connectedClients);

        NetTrafficStat UpdateNetTrafficStat(NHibernate.ISession session, CounterNames type, long counter, DateTime refTime);
        void SetPendingState(NHibernate.ISession s, ContainerId containerId, PendingState newState);
        void UpdateServerStatistics(NHibernate.ISession session, int serverId, string serverName,
            long uptime, int connections, int cpu, long usedMemory, long totalRam);
    }
}
