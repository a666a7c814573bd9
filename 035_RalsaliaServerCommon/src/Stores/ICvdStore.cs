/*
 * Manages Pvd records for containers. It covers removal, assignment to existing or new records,
 * rebasing without a base image, automatic and temporary creation, and driver library and web
 * access flags. Several operations return a Task, while TaskLessRemoveCvds does its removal
 * without one.
 */
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    public interface ICvdStore
    {
        /// <summary>
        /// isReference picks whether the ids are handled as reference records.
        /// </summary>
        Task RemoveCvds(IList<PvdId> pvdIds, bool isReference);
        void TaskLessRemoveCvds(IList<PvdId> pvdIds);
        /// <summary>
        /// Takes added and removed layer lists plus a domain, a certificate bundle and a flag that
        /// forces an upload.
        /// </summary>
        Task AssignContainerToAnExistingCvd(ContainerId deviceId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds, bool reference, DomainInfo domainInfo, bool uOnly, CertificateBundle certificateBundle, bool forceUpload);
        Task BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, CertificateBundle certificateBundle);
        PvdId AutoCreateCvd(ContainerId containerId, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId);
        /// <summary>
        /// Returns one CvdDevicePair for each assignment made from the container ids given.
        /// </summary>
        IList<CvdDevicePair> AssignContainersToNewCvds(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier,ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId, bool isReference, ActionFlags actionFlags, Ralsalia.Common.Events.ServerEventMajorCode serverEventMajorCode);
        PvdId TemporaryAssignContainerToNewRefCvd(ContainerId containerId, PolicyIdentifier policyIdentifier, int volumeId);

        void SetDriverLibrary(IList<PvdId> pvdIds, bool isReference);

        void AllowWebAccess(IList<PvdId> list, bool isAllowed);

        /// <summary>
        /// Takes the caller's NHibernate session, unlike the other methods here.
        /// </summary>
        void CancelRecordingTasks(ISession session, IEnumerable<Pvd> pvds);
    }
}
