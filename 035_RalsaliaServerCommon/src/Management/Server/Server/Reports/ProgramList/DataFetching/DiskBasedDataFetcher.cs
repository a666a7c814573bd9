/*
 * Gives storage-reading fetchers WrapDiskOperation. It runs a disk operation and translates five
 * remote-storage exceptions into FaultException<ManagementServerFaultCode>. Each fault carries the
 * caller's major code, a minor code for the kind of failure, the volume name and Warning severity.
 * Other exceptions pass through unchanged, and DataFetcherBase.Fetch later wraps them, while these
 * faults are rethrown as they are.
 */
using System;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Common.Exceptions;
using System.ServiceModel;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public abstract class DiskBasedDataFetcher : DataFetcherBase
    {
        /// <summary>
        /// The volume is read only inside the catch blocks, for its Name, so it must be non-null
        /// whenever a listed exception can occur.
        /// </summary>
        protected internal static T WrapDiskOperation<T>(Func<T> diskOperation, ServerEventMajorCode majorCode, Volume volume)
        {
            try
            {
                return diskOperation();
            }
            catch (RemoteStorageTemporarilyNotAvailableException)
            {
                // Temporary unavailability and inventory errors both map to the same network-issue
                // minor code.
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode,
                    ServerEventMinorCode.CommonError_NetworkIssueWhileAccessingNetwork,
                    new[] { volume.Name }, EventSeverity.Warning, null));
            }
            catch (RemoteStorageInventoryException)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode,
                    ServerEventMinorCode.CommonError_NetworkIssueWhileAccessingNetwork,
                    new[] { volume.Name }, EventSeverity.Warning, null));
            }
            catch (RemoteStorageMalfunctionedException)
            {
                // A malfunctioning remote storage is reported as a volume not accessible because
                // of an unfound error.
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode,
                    ServerEventMinorCode.IntegrityIssue_VolumeNotAccessibleBecauseUnfoundError,
                    new[] { volume.Name }, EventSeverity.Warning, null));
            }
            catch (RemoteStorageUnmountedException)
            {
                // An unmounted remote storage is reported as a volume not accessible because it is
                // unmounted.
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode,
                    ServerEventMinorCode.IntegrityIssue_VolumeNotAccessibleBecauseUnMountedError,
                    new[] { volume.Name }, EventSeverity.Warning, null));
            }
            catch (RemoteStorageInRemovingStateException)
            {
                // A storage in removing state is reported with the deduplication-layer corruption
                // minor code.
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(majorCode,
                    ServerEventMinorCode.IntegrityIssue_DeduplicationLayerCorruptionFound,
                    new[]{volume.Name}, EventSeverity.Warning, null));
            }
        }
    }
}
