/*
 * Extends ICloneBaseImagesStore with base image and layer work: enforcing and assigning them to
 * Pvd records, migration and provisioning, layer capture, cancellations and cleanup. Most of the
 * changing calls take an NHibernate ISession, so they run in the caller's session. The capture
 * methods take no session and return a Task instead.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Stores
{
    public interface IBaseImagesStore : ICloneBaseImagesStore
    {
        /// <summary>
        /// The cleanup choice is passed as its own bool, apart from the AssignBiFlags.
        /// </summary>
        void EnforceBaseImage(ISession session, IList<Pvd> cvds, TaskId taskId, bool mCleanup, AssignBiFlags assignBiFlags);
        void AssignBi(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, AssignBiFlags assignmentFlags);
        void UpdateLayers(ISession session, FullAssignmentData assignmentData, BIRulesId biRulesId, TaskId taskId, bool enforce, AssignBiFlags assignmentFlags);
        /// <summary>
        /// Migration and provisioning share a signature; both take a list of DomainInfo as well as
        /// the assignment pairs.
        /// </summary>
        void MigrateWithCore(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, IList<DomainInfo> domainInfos, AssignBiFlags migrateFlags);
        void DeviceProvisioning(ISession session, IEnumerable<AssignmentPair> assignmentPairs, BIRulesId biRulesId, TaskId taskId, IList<DomainInfo> domainInfos, AssignBiFlags migrateFlags);
        void AssignBiForTestBiRules(ISession session, Pvd cvd, BaseImage baseImage, IList<BaseImage> layers, BIRulesId biRulesId, TaskId taskId);
        void CancelBiCaching(IEnumerable<ImageIdentifier> biIdentifierList);
        void CancelBiDownload(ISession s, IEnumerable<Pvd> cvds);

        /// <summary>
        /// The image id is a nullable int, so a layer can be captured with no id given.
        /// </summary>
        Task CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys);
        void CancelLayerAssignments(ISession session, IList<Assignment> assignments);

        void ClearDomainInfoIfNeeded(ISession session, IList<Assignment> assignments);
        void MarkCvdArchive(IEnumerable<Pvd> cvds);

        Task StartAppLayerCapture(Container container);

        /// <summary>
        /// Takes the task id as a plain int, unlike the TaskId used elsewhere in this interface.
        /// </summary>
        BaseImage AddBaseImage(BaseImage baseImage, IList<String> upgradeCodes, IList<LicenseKey> licenseKeys, int taskId);

        /// <summary>
        /// One overload takes added and removed layer lists, the other a list of forced layers.
        /// </summary>
        IList<ICvdAssignmentData> GetCvdAssignmentData(ISession session, IList<FullAssignmentData.CvdAssignmentInfo> cvds, BaseImage newBaseImage, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers);
        IList<ICvdAssignmentData> GetCvdAssignmentData(ISession session, IList<FullAssignmentData.CvdAssignmentInfo> cvds, BaseImage newBaseImage, IList<BaseImage> newForcedLayers);
        /// <summary>
        /// Capture starts from a virtual disk path, with license keys as strings.
        /// </summary>
        Task StartVirtualDiskAppLayerCapture(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys);
        void UpdateRemoveDownloadOnlyAssignments(TaskId taskId);
    }
}
