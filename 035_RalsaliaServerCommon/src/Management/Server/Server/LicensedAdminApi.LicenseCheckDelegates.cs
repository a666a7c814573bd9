/*
 * Exposes administration operations on collections, layers, reports, drivers, folders, profiles,
 * tasks and assignments as part of the LicensedAdminApi partial class. Each one forwards to the
 * same-named method on InternalAdminApi. Every method wraps that call in an anonymous delegate and
 * hands it to LicenseCheck, so the inner call runs only when LicenseCheck invokes the delegate,
 * and the caller sees whatever LicenseCheck returns or throws. Arguments are captured by the
 * delegate and passed on in the order received, with no null or empty checks at this level. Only
 * the two enforce operations do more: they call AdminApi.taskMonitor.Poll after LicenseCheck
 * returns.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.ADU;
using Ralsalia.Common.Activation;
using Ralsalia.Common.AppImporting;
using Ralsalia.Common.ComponentTracking;
using Ralsalia.Common.Components;
using Ralsalia.Common.ContextExt;
using Ralsalia.Common.ContextExt.HandlersImpl;
using Ralsalia.Common.ContextExt.HandlersImpl.ICC;
using Ralsalia.Common.ContextExt.HandlersImpl.Struct;
using Ralsalia.Common.Diagnostics;
using Ralsalia.Common.Email;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.VirtualDisks;
using Ralsalia.Common.VirtualFiles;
using Ralsalia.Common.Watchdog;
using Ralsalia.Management.AppImporting.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Data;
using Ralsalia.Server.Common.Data.SharedProfiles;
using Ralsalia.Server.Common.Data.SharedProfiles.Containers;
using Ralsalia.Server.Common.Data.SharedProfiles.Containers.Devices;
using Ralsalia.Server.Common.Data.SharedProfiles.Domains;
using Ralsalia.Server.Common.Data.SharedProfiles.Images;
using Ralsalia.Server.Common.Data.SharedProfiles.Layers;
using Ralsalia.Server.Common.Data.SharedProfiles.Roles;
using Ralsalia.Server.Common.Data.SharedProfiles.Users;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Utilities;

namespace Ralsalia.Server.Common.Management.Server.Server
{
	public partial class LicensedAdminApi : IAdminApi
	{
        /// <summary>
        /// Nothing here validates collectionId or the pvds list, so an empty or null list reaches
        /// InternalAdminApi.AddCvdsToCollection exactly as the caller supplied it.
        /// </summary>
        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            LicenseCheck( delegate { InternalAdminApi.AddCvdsToCollection( collectionId, pvds ); } );
        }

        /// <summary>
        /// This is the counterpart of AddCvdsToCollection and has the same argument shape. Nothing
        /// at this level checks whether the listed pvds belong to the collection before forwarding.
        /// </summary>
        public void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            LicenseCheck( delegate { InternalAdminApi.RemoveCvdsFromCollection( collectionId, pvds ); } );
        }

        /// <summary>
        /// The delegate returns a value, so LicenseCheck hands the IList&lt;CollectionInfo&gt; back
        /// directly and this method adds no conversion. ids is forwarded as given.
        /// </summary>
        public IList<CollectionInfo> GetCollections(IList<CollectionId> ids)
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetCollections( ids ); } );
        }

        /// <summary>
        /// This differs from GetCollections only in which inner method the delegate calls. The
        /// result reaches the caller exactly as LicenseCheck returns it.
        /// </summary>
        public IList<CollectionInfo> GetCollectionsWithCount( IList<CollectionId> ids )
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetCollectionsWithCount( ids ); } );
        }

        /// <summary>
        /// biId is nullable and is forwarded as is, so a null value is left for
        /// InternalAdminApi.CaptureLayer to interpret. The TaskInfo comes back unchanged through
        /// LicenseCheck.
        /// </summary>
        public TaskInfo CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys)
        {
            return LicenseCheck( delegate { return InternalAdminApi.CaptureLayer( pvdId, biId, name, description, version, layerType, licenseKeys ); } ); 
        }

        /// <summary>
        /// A single PvdId goes in and a list of static collections comes back from the inner call
        /// unchanged.
        /// </summary>
        public IList<CollectionInfo> ListCvdStaticCollections(PvdId id)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ListCvdStaticCollections( id ); } );
        }

        /// <summary>
        /// The parameter order here is (id, blocked, mCleanup), while EnforceBaseImageToReference
        /// takes (pvdIds, mCleanup, blocked). Each method forwards in its own inner method's order,
        /// so callers and edits must track which position holds the blocked list.
        /// </summary>
        public TaskInfo EnforceAllLayers(IList<PvdId> id, IList<PvdId> blocked, bool mCleanup)
        {
            TaskInfo task = LicenseCheck( delegate { return InternalAdminApi.EnforceAllLayers( id, blocked, mCleanup ); } );
            // Poll runs only after LicenseCheck has returned normally. If LicenseCheck throws, the
            // exception leaves the method before Poll and no task is returned. Holding the task in
            // a local is what lets Poll run between creating the task and returning it.
            AdminApi.taskMonitor.Poll( );
            return task;
        }

        public TaskInfo EnforceBaseImageToReference(IList<PvdId> pvdIds, bool mCleanup, IList<PvdId> blocked)
        {
            // This has the same shape as EnforceAllLayers, including the Poll afterward and its
            // skip on exception. The bool comes before the blocked list here.
            TaskInfo task = LicenseCheck( delegate { return InternalAdminApi.EnforceBaseImageToReference( pvdIds, mCleanup, blocked ); } );
            AdminApi.taskMonitor.Poll( );
            return task;
        }

        /// <summary>
        /// The inner call produces the report as a byte array, and this wrapper neither inspects
        /// nor transforms it.
        /// </summary>
        public byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.CvdProgramFileInventoryReport( cvdIds, collectionIds );
                      } );
        }

        /// <summary>
        /// All eight arguments are forwarded by position. The three adjacent bools enforce,
        /// mCleanup and plain must stay aligned with InternalAdminApi.ProgramFileCvdDiff, because
        /// the compiler cannot catch a swap between values of the same type.
        /// </summary>
        public byte[] ProgramFileCvdDiff
            ( ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
              IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain )
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.ProgramFileCvdDiff( biId, addedAppLayers, removedAppLayers, cvdIds, collectionIds, enforce, mCleanup, plain );
                      } );
        }

        /// <summary>
        /// This device variant of the program-file diff takes container ids instead of cvd and
        /// collection ids and has no flags. The result is a byte array passed back unchanged.
        /// </summary>
        public byte[] ProgramFileDeviceDiff( ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds )
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.ProgramFileDeviceDiff( biId, addedAppLayers, removedAppLayers, deviceIds );
                      } );
        }

        /// <summary>
        /// biId2 is a list of identifiers, not a single one, and is forwarded alongside biId1
        /// without changes.
        /// </summary>
        public byte[] ProgramFileBiDiff( ImageIdentifier biId1, IList<ImageIdentifier> biId2 )
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.ProgramFileBiDiff( biId1, biId2 );
                      } );
        }

        /// <summary>
        /// This has the same argument shape as ProgramFileBiDiff but forwards to
        /// PlainProgramFileBiDiff, so the two differ only in which inner method builds the bytes.
        /// </summary>
        public byte[] PlainProgramFileBiDiff( ImageIdentifier biId, IList<ImageIdentifier> biIds )
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.PlainProgramFileBiDiff( biId, biIds );
                      } );
        }

        /// <summary>
        /// Returns the ExtendedArchiveInfo list that InternalAdminApi.GetCvdArchives produces for
        /// one pvdId.
        /// </summary>
        public IList<ExtendedArchiveInfo> GetCvdArchives( PvdId pvdId )
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.GetCvdArchives( pvdId );
                      } );
        }

        /// <summary>
        /// This uses the LicenseCheck form whose delegate returns nothing. The caller gets no
        /// result, only any exception that propagates out of LicenseCheck or the inner call.
        /// </summary>
        public void RestartContainers(IList<ContainerId> containerIds)
        {
            LicenseCheck( delegate { InternalAdminApi.RestartContainers( containerIds ); } );
        }

        /// <summary>
        /// Despite the singular method name, this takes a list of collection ids and forwards the
        /// whole list in one inner call.
        /// </summary>
        public void RestartCollection(IList<CollectionId> collectionIds)
        {
            LicenseCheck( delegate { InternalAdminApi.RestartCollection( collectionIds ); } );
        }

        /// <summary>
        /// The six arguments reach GenerateModuleReport in the order received. The added and
        /// removed layer lists are separate parameters of the same type, so their positions must
        /// not be exchanged.
        /// </summary>
        public ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.GenerateModuleReport( name, biIdentifier, addedLayerIdentifiers,
                                                                        removedLayerIdentifiers, pvdIds, collectionIds );
                      } );
        }

        /// <summary>
        /// The report name and both id lists are forwarded unchanged, and the ReportId from the
        /// inner call is returned as is.
        /// </summary>
        public ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.GenerateDeviceHardwareReport( reportName, pvdIds, collectionIds );
                      } );
        }

        /// <summary>
        /// volumeIds is a list of Int32 values passed through without range checks.
        /// </summary>
        public ReportId GenerateServerStorageReport(string name, IList<Int32> volumeIds)
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.GenerateServerStorageReport( name, volumeIds );
                      } );
        }

        /// <summary>
        /// This mirrors the argument order of GenerateModuleReport, with a base image, added and
        /// removed layers, then cvd and collection ids, but forwards to the cvd diff report
        /// generator.
        /// </summary>
        public ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.GenerateProgramFileCvdDiffReport( reportName, biId, addedLayerIdentifiers,
                                                                                    removedLayerIdentifiers, cvdIds, collectionIds );
                      } );
        }

        /// <summary>
        /// The template is identified only by its Guid, which is forwarded together with the report
        /// name.
        /// </summary>
        public ReportId GenerateSystemTemplateReport(string reportName, Guid templateGuid)
        {
            return LicenseCheck
                ( delegate
                      {
                          return InternalAdminApi.GenerateSystemTemplateReport( reportName, templateGuid );
                      } );
        }

        /// <summary>
        /// This is a void forward of the whole reportsId list in one inner call.
        /// </summary>
        public void DeleteReports(IList<ReportId> reportsId)
        {
            LicenseCheck( delegate { InternalAdminApi.DeleteReports( reportsId ); } );
        }

        /// <summary>
        /// The alarm list comes back through LicenseCheck exactly as GetAlarms returns it.
        /// </summary>
        public IList<AlarmInfo> GetAlarms(IList<AlarmId> alarmIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetAlarms( alarmIds ); } );
        }

        public IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetProblematicCvds( pvdIds ); } );
        }

        /// <summary>
        /// The limits list is forwarded in one call, with no per-item checks here.
        /// </summary>
        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            LicenseCheck( delegate { InternalAdminApi.UpdateSubnetBandwidthLimits( limits ); } );
        }

        /// <summary>
        /// entityId is nullable and info is a string dictionary. Both pass through unchanged, so a
        /// null entityId reaches CeipRecord as null.
        /// </summary>
        public void CeipRecord(string featureName, long? entityId, Dictionary<String, String> info)
        {
            LicenseCheck( delegate { InternalAdminApi.CeipRecord( featureName, entityId, info ); } );
        }

        /// <summary>
        /// The Stream is returned as produced by InternalAdminApi.DownloadReports. This method
        /// neither reads nor wraps it, so the caller receives that same stream object.
        /// </summary>
        public System.IO.Stream DownloadReports(IList<Int64> reportIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.DownloadReports( reportIds ); } );
        }

        /// <summary>
        /// There is no range check on pageSize here, so zero or negative values reach
        /// GetFilteredStatistics. timeStamp is forwarded unchanged.
        /// </summary>
        public StatisticsCollectorWrapper GetFilteredStatistics( int pageSize, DateTime timeStamp )
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetFilteredStatistics( pageSize, timeStamp ); } );
        }

        /// <summary>
        /// The string produced by PruneStatistics for the given timeStamp is returned unchanged.
        /// </summary>
        public string PruneStatistics( DateTime timeStamp )
        {
            return LicenseCheck( delegate { return InternalAdminApi.PruneStatistics( timeStamp ); } );
        }

        /// <summary>
        /// leaveSuspended and the two signature lists are forwarded in order. The data list comes
        /// before the meta list, and both have the same type, so their order is not checked by the
        /// compiler.
        /// </summary>
        public void FinishCvdFixMode( PvdId cvdId, bool leaveSuspended, IList<Ralsalia.Common.Signatures.Signature> dataSignatures, IList<Ralsalia.Common.Signatures.Signature> metaSignatures )
        {
            LicenseCheck( delegate { InternalAdminApi.FinishCvdFixMode( cvdId, leaveSuspended, dataSignatures, metaSignatures ); } );
        }

        /// <summary>
        /// The layer counterpart of FinishCvdFixMode identifies the target by ImageIdentifier and
        /// has no suspend flag.
        /// </summary>
        public void FinishLayerFixMode( ImageIdentifier imageIdentifier, IList<Ralsalia.Common.Signatures.Signature> dataSignatures, IList<Ralsalia.Common.Signatures.Signature> metaSignatures )
        {
            LicenseCheck( delegate { InternalAdminApi.FinishLayerFixMode( imageIdentifier, dataSignatures, metaSignatures ); } );
        }

        /// <summary>
        /// The TaskInfo for the sysreport collection comes straight from the inner call.
        /// </summary>
        public TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
        {
            return LicenseCheck( delegate { return InternalAdminApi.CollectSysReports( containerIds, sysreportCollectionInfo ); } );
        }

        public IList<FolderInfo> ListFolders(FolderId folderId)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ListFolders( folderId ); } );
        }

        /// <summary>
        /// This lists folders by profile rather than by folder id and otherwise matches
        /// ListFolders.
        /// </summary>
        public IList<FolderInfo> ListProfileFolders(ProfileId profileId)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ListProfileFolders( profileId ); } );
        }

        /// <summary>
        /// Add and remove both take one FolderId and a DriverId list and forward them as given.
        /// </summary>
        public void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers)
        {
            LicenseCheck( delegate { InternalAdminApi.AddDriversToFolder( folderId, drivers ); } );
        }

        public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers)
        {
            LicenseCheck( delegate { InternalAdminApi.RemoveDriversFromFolder( folderId, drivers ); } );
        }

        /// <summary>
        /// The whole ids list is deleted through one inner call.
        /// </summary>
        public void DeleteDrivers(IList<DriverId> ids)
        {
            LicenseCheck( delegate { InternalAdminApi.DeleteDrivers( ids ); } );
        }
        
        public IList<ProfileInfo> GetProfiles(IList<ProfileId> profileIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetProfiles( profileIds ); } );
        }

        /// <summary>
        /// The ProfileId returned is whatever InternalAdminApi.AddProfile assigns. filterExpression
        /// and folderIds are forwarded unchanged.
        /// </summary>
        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.AddProfile( name, description, filterExpression, folderIds ); } );
        }

        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds)
        {
            LicenseCheck( delegate { InternalAdminApi.UpdateProfileFolders( profileId, folderIds ); } );
        }

        public void RemoveProfiles(IList<ProfileId> profileIds)
        {
            LicenseCheck( delegate { InternalAdminApi.RemoveProfiles( profileIds ); } );
        }

        /// <summary>
        /// Cancel, pause and resume share the same shape, each forwarding a TaskId list to its own
        /// inner method.
        /// </summary>
        public void CancelTasks(IList<TaskId> taskIds)
        {
            LicenseCheck( delegate { InternalAdminApi.CancelTasks( taskIds ); } );
        }

        public void PauseTasks(IList<TaskId> taskIds)
        {
            LicenseCheck( delegate { InternalAdminApi.PauseTasks( taskIds ); } );
        }

        public void ResumeTasks(IList<TaskId> taskIds)
        {
            LicenseCheck( delegate { InternalAdminApi.ResumeTasks( taskIds ); } );
        }

        /// <summary>
        /// Assignments are identified by raw Int64 ids here rather than by a typed id.
        /// </summary>
        public void CancelLayerAssignments(IList<Int64> assignmentIds)
        {
            LicenseCheck( delegate { InternalAdminApi.CancelLayerAssignments( assignmentIds ); } );
        }

        /// <summary>
        /// A single enabled flag applies to every driver in the list passed on.
        /// </summary>
        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
        {
            LicenseCheck( delegate { InternalAdminApi.SetDriverEnabled( driverIds, enabled ); } );
        }

        public void SetDriverLibrary(IList<PvdId> pvdIds)
        {
            LicenseCheck( delegate { InternalAdminApi.SetDriverLibrary( pvdIds ); } );
        }

        /// <summary>
        /// Validate methods return the type spelled CollectionsAssignmentValidationResut, produced
        /// entirely by the inner call.
        /// </summary>
        public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateSetCollectionDriverLibrary( collectionIds ); } );
        }

        public CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateCollectionMigration( collectionIds, domainInfo, biIdentifier, appLayerIdentifiers ); } );
        }

        public CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateEnforceAllCollectionLayers( collectionIds ); } );
        }

        /// <summary>
        /// downloadOnly is the last argument and is forwarded after the added and removed layer
        /// lists.
        /// </summary>
        public CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateCollectionBiAssignment( collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly ); } );
        }

        public void SetDriverLibraryForReference(IList<PvdId> pvdIds)
        {
            LicenseCheck( delegate { InternalAdminApi.SetDriverLibraryForReference( pvdIds ); } );
        }

        /// <summary>
        /// This returns per-item AssignmentCompatibilityValidationResult values rather than the
        /// collection validation type used above.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateSetDriverLibrary( pvdIds ); } );
        }

        public void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed)
        {
            LicenseCheck( delegate { InternalAdminApi.AllowWebAccess( pvdIds, isAllowed ); } );
        }

        /// <summary>
        /// onlyCompleted is forwarded alongside the raw Int64 ids, and a single TaskInfo is
        /// returned.
        /// </summary>
        public TaskInfo ApplyMigrationAssignment(IList<Int64> ids, bool onlyCompleted)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ApplyMigrationAssignment( ids, onlyCompleted ); } );
        }

        public TaskInfo ApplyProvisioningAssignment(IList<Int64> ids, bool onlyCompleted)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ApplyProvisioningAssignment( ids, onlyCompleted ); } );
        }

        /// <summary>
        /// Unlike the migration and provisioning variants, which return one TaskInfo, this returns
        /// the list of TaskInfo that the inner call produces.
        /// </summary>
        public IList<TaskInfo> ApplyLayerDownloadAssignment(IList<Int64> ids, bool onlyCompleted)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ApplyLayerDownloadAssignment( ids, onlyCompleted ); } );
        }

        public IList<CvdUserBinding> ListCvdUsers(PvdId cvdId)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ListCvdUsers( cvdId ); } );
        }

        public IList<LicenseKey> GetBiLicenseKeys( ImageIdentifier biIdentifier )
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetBiLicenseKeys( biIdentifier ); } );
        }

        /// <summary>
        /// The keys list is forwarded for the given image identifier, and GetBiLicenseKeys is the
        /// matching read.
        /// </summary>
        public void SetBiLicenseKeys( ImageIdentifier biIdentifier, IList<LicenseKey> keys )
        {
            LicenseCheck( delegate { InternalAdminApi.SetBiLicenseKeys( biIdentifier, keys ); } );
        }

        public IList<ContainerInfo> GetPotentialBranchReflectors( ContainerId deviceId )
        {
            return LicenseCheck( delegate { return InternalAdminApi.GetPotentialBranchReflectors( deviceId ); } );
        }

        /// <summary>
        /// One DomainInfo applies to all containerIds in this call.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateDeviceProvisioning( containerIds, imageIdentifier, domainInfo ); } );
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateBiWithAppLayersProvisioning( containerIds, imageIdentifier, appLayerIdentifiers, domainInfo ); } );
        }

        /// <summary>
        /// devPairs pairs each container with its own DomainInfo, instead of taking one DomainInfo
        /// for all containers as ValidateBiWithAppLayersProvisioning does.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return LicenseCheck( delegate { return InternalAdminApi.ValidateBiWithAppLayersAndDomainInfoProvisioning( devPairs, imageIdentifier, appLayerIdentifiers ); } );
        }

        /// <summary>
        /// This is a void forward carrying the layerGroupId together with the image, app layers and
        /// domain info for every listed container.
        /// </summary>
        public void ProvisionLayerGroup( IList<ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo )
        {
            LicenseCheck( delegate { InternalAdminApi.ProvisionLayerGroup( containerIds, layerGroupId, imageIdentifier, appLayerIdentifiers, domainInfo ); } );
        }
    }
}
