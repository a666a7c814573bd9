/*
 * Exposes driver store, folder, profile, report, statistics, CEIP, task and CVD maintenance
 * operations as role-checked entry points, each forwarding to the InternalAdminApi method of the
 * same name. Every method takes the same path: its PrincipalPermission attribute demands a role
 * from the current principal before the body runs, the body packs arguments into an operationArgs
 * array, and a lambda wrapping the internal call goes to Executor.RunLicensed or
 * Executor.RunNonLicensed with that array. The lambda defers the internal call, so the executor
 * and not this class decides when it runs. Per method, only the demanded role and the choice of
 * executor method vary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public partial class LicensedAdminApi : IAdminApi
    {
        #region Scaling Wizard related

        /// <summary>
        /// The attribute performs the role check: if the current principal is not in the ListCvds
        /// role, the demand throws a SecurityException and neither the executor nor
        /// InternalAdminApi is reached.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<ManagementCvdInfo> NextProblematicCvds(PageProperties pageProperties)
        {
            // The array mirrors the parameters and travels beside the lambda. The lambda captures
            // pageProperties itself, so the internal call receives the value directly and not from
            // the array.
            object[] operationArgs = { pageProperties };
            return Executor.RunLicensed(() => InternalAdminApi.NextProblematicCvds(pageProperties), operationArgs);
        }

        #endregion

        #region API functions

        /// <summary>
        /// Writing bandwidth limits demands AdministerLicense, while reading them back through
        /// GetSubnetBandwidthLimits demands only ListLicense.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            object[] operationArgs = { limits };
            Executor.RunLicensed(() => InternalAdminApi.UpdateSubnetBandwidthLimits(limits), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits()
        {
            // No operationArgs here: this call uses the executor overload that takes only the
            // delegate, as ListAllFolders does further down.
            return Executor.RunLicensed(() => InternalAdminApi.GetSubnetBandwidthLimits());
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public bool IsCeipInstalled()
        {
            // An empty array is still built, so this parameterless method goes through the same
            // delegate-plus-array executor call as the methods with arguments.
            object[] operationArgs = { };
            return Executor.RunLicensed(() => InternalAdminApi.IsCeipInstalled(), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public CeipInfo GetCeipInfo()
        {
            object[] operationArgs = { };
            // All three CEIP administration methods demand AdministerLicense, but only this read
            // goes through RunNonLicensed. IsCeipInstalled and SetCeip go through RunLicensed.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCeipInfo(), operationArgs);
        }

        /// <summary>
        /// The demand is still made for "Everyone": the principal must be in a role of that name,
        /// and the check is not skipped.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public void CeipRecord(String featureName, Int64? entityId, Dictionary<String, String> info)
        {
            // The array carries featureName and info only. entityId reaches the internal call
            // through the lambda capture alone, and may be null.
            object[] operationArgs = { featureName, info };
            Executor.RunNonLicensed(() => InternalAdminApi.CeipRecord(featureName, entityId, info), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public bool SetCeip(CeipInfo info)
        {
            object[] operationArgs = { info };
            // The bool from the internal call comes back unchanged as the executor's result.
            return Executor.RunLicensed(() => InternalAdminApi.SetCeip(info), operationArgs);
        }
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public QueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties)
        {
            object[] operationArgs = { pageProperties };
            return Executor.RunLicensed(() => InternalAdminApi.NextWebReportContainers(pageProperties), operationArgs);
        }

        /// <summary>
        /// Both reportId and type are forwarded as given. This wrapper does no range or enum check,
        /// so any validation happens inside InternalAdminApi.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportData GetScheduleReportData(int reportId, ReportType type)
        {
            object[] operationArgs = { reportId, type };
            return Executor.RunLicensed(() => InternalAdminApi.GetScheduleReportData(reportId, type), operationArgs);
        }
        #region User monitor

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public void GetProbHandlerResult(ContainerId deviceId)
        {
            // The wrapper is void, so its caller gets nothing back from this call. The only
            // observable outcomes here are a normal return or an exception.
            object[] operationArgs = { deviceId };
            Executor.RunLicensed(() => InternalAdminApi.GetProbHandlerResult(deviceId), operationArgs);
        }

        #endregion
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public Stream DownloadReports(IList<long> reportIds)
        {
            object[] operationArgs = { reportIds };
            // The Stream from the internal call is returned as is. This method neither reads,
            // rewinds nor disposes it, so the caller receives the stream in whatever state the
            // executor hands back.
            return Executor.RunLicensed(() => InternalAdminApi.DownloadReports(reportIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public StatisticEntityMap GetEntities()
        {
            object[] operationArgs = { };
            // Listing statistic entities demands only the "Everyone" role, yet still goes through
            // RunLicensed, unlike GetActiveDirectoryUserByUsername under the same role.
            return Executor.RunLicensed(() => InternalAdminApi.GetEntities(), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public StatisticsCollectorWrapper GetStatistics(int pageSize)
        {
            // The array is empty even though pageSize is forwarded. The value reaches
            // InternalAdminApi only through the lambda capture.
            object[] operationArgs = { };
            return Executor.RunLicensed(() => InternalAdminApi.GetStatistics(pageSize), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp)
        {
            // Only timeStamp goes into the array. pageSize reaches the internal call through the
            // lambda capture alone.
            object[] operationArgs = { timeStamp };
            return Executor.RunLicensed(() => InternalAdminApi.GetFilteredStatistics(pageSize, timeStamp), operationArgs);
        }

        /// <summary>
        /// Shares the BasePermission role with GetFilteredStatistics. Both take the same kind of
        /// DateTime cut-off and hand it to InternalAdminApi unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public String PruneStatistics(DateTime timeStamp)
        {
            object[] operationArgs = { timeStamp };
            return Executor.RunLicensed(() => InternalAdminApi.PruneStatistics(timeStamp), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username)
        {
            object[] operationArgs = { username };
            // The directory lookup runs non-licensed under the "Everyone" role. The username is
            // passed through without trimming or null checks.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetActiveDirectoryUserByUsername(username), operationArgs);
        }
        

        /// <summary>
        /// Takes no arguments and returns nothing. Any effect is inside InternalAdminApi, and the
        /// caller sees only completion or an exception.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void DumpQueuesContents()
        {
            object[] operationArgs = { };
            Executor.RunLicensed(() => InternalAdminApi.DumpQueuesContents(), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public String PrepareForCvdFixMode(PvdId cvdId)
        {
            object[] operationArgs = { cvdId };
            // The string produced by the internal call is returned unchanged to the caller.
            return Executor.RunLicensed(() => InternalAdminApi.PrepareForCvdFixMode(cvdId), operationArgs);
        }

        /// <summary>
        /// Takes the same PvdId as PrepareForCvdFixMode, but this wrapper does not check that the
        /// prepare step ran first. Any ordering rule between the two lies with InternalAdminApi.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void FinishCvdFixMode(PvdId cvdId, bool leaveSuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            // All four parameters go into the array, including both signature lists and the
            // leaveSuspended flag, in the same order as the internal call.
            object[] operationArgs = { cvdId, leaveSuspended, dataSignatures, metaSignatures };
            Executor.RunLicensed(() => InternalAdminApi.FinishCvdFixMode(cvdId, leaveSuspended, dataSignatures, metaSignatures), operationArgs);
        }

        /// <summary>
        /// Mirrors FinishCvdFixMode for a layer identified by ImageIdentifier. It has no suspended
        /// flag, and the two signature lists are passed through as given.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            object[] operationArgs = { imageIdentifier, dataSignatures, metaSignatures };
            Executor.RunLicensed(() => InternalAdminApi.FinishLayerFixMode(imageIdentifier, dataSignatures, metaSignatures), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "SupportCvds")]
        public void UpdateCvdComment(PvdId cvdId, string comment)
        {
            object[] operationArgs = { cvdId, comment };
            // Editing a CVD comment needs only SupportCvds, not AdministerCvds or
            // AdministerLicense.
            Executor.RunLicensed(() => InternalAdminApi.UpdateCvdComment(cvdId, comment), operationArgs);
        }

        /// <summary>
        /// The TaskInfo returned by the internal call is passed back unchanged. The caller uses it
        /// to refer to the collection task this call produced.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
        {
            object[] operationArgs = { containerIds, sysreportCollectionInfo };
            return Executor.RunLicensed(() => InternalAdminApi.CollectSysReports(containerIds, sysreportCollectionInfo), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo)
        {
            object[] operationArgs = { serverId, sysreportCollectionInfo };
            return Executor.RunLicensed(() => InternalAdminApi.CollectServerSysReport(serverId, sysreportCollectionInfo), operationArgs);
        }

        /// <summary>
        /// Driver import is the only driver store call here that starts a task, and it returns the
        /// TaskInfo from the internal call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public TaskInfo ImportDrivers(String path, FolderId folderId, bool keepFolderStructure)
        {
            // keepFolderStructure is forwarded to the internal call but left out of the array,
            // which holds only path and folderId.
            object[] operationArgs = { path, folderId };
            return Executor.RunLicensed(() => InternalAdminApi.ImportDrivers(path, folderId, keepFolderStructure), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public FolderId AddFolder(String name, FolderId parentFolder)
        {
            object[] operationArgs = { name, parentFolder };
            return Executor.RunLicensed(() => InternalAdminApi.AddFolder(name, parentFolder), operationArgs);
        }

        /// <summary>
        /// Returns nothing, so a caller learns that a name is rejected only through an exception
        /// raised along the executor path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void ValidateFolderName(String name, FolderId parentFolder)
        {
            object[] operationArgs = { name, parentFolder };
            Executor.RunLicensed(() => InternalAdminApi.ValidateFolderName(name, parentFolder), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public bool RemoveFolder(FolderId folderId)
        {
            // The bool result of the internal removal is passed back to the caller unchanged.
            object[] operationArgs = { folderId };
            return Executor.RunLicensed(() => InternalAdminApi.RemoveFolder(folderId), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void RenameFolder(FolderId folderId, String name)
        {
            object[] operationArgs = { folderId, name };
            Executor.RunLicensed(() => InternalAdminApi.RenameFolder(folderId, name), operationArgs);
        }

        /// <summary>
        /// In this class every ListDriverStore method runs through RunNonLicensed, and every
        /// AdministerDriverStore method runs through RunLicensed. Reads and changes of the driver
        /// store therefore take different executor paths.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public IList<FolderInfo> ListAllFolders()
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ListAllFolders());
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public IList<FolderInfo> ListFolders(FolderId folderId)
        {
            object[] operationArgs = { folderId };
            return Executor.RunNonLicensed(() => InternalAdminApi.ListFolders(folderId), operationArgs);
        }

        /// <summary>
        /// Selects folders by the profile they belong to and not by parent folder as ListFolders
        /// does. The ProfileId is forwarded unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public IList<FolderInfo> ListProfileFolders(ProfileId profileId)
        {
            object[] operationArgs = { profileId };
            return Executor.RunNonLicensed(() => InternalAdminApi.ListProfileFolders(profileId), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers)
        {
            object[] operationArgs = { folderId, drivers };
            Executor.RunLicensed(() => InternalAdminApi.AddDriversToFolder(folderId, drivers), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers)
        {
            object[] operationArgs = { folderId, drivers };
            Executor.RunLicensed(() => InternalAdminApi.RemoveDriversFromFolder(folderId, drivers), operationArgs);
        }

        /// <summary>
        /// Paging is driven entirely by PageProperties. This method fetches one QueryPage per call
        /// and keeps no cursor between calls.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pageProperties)
        {
            object[] operationArgs = { folderId, pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextFolderDrivers(folderId, pageProperties), operationArgs);
        }

        /// <summary>
        /// Deletes by DriverId list. This differs from RemoveDriversFromFolder, which only changes
        /// the membership of one folder.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void DeleteDrivers(IList<DriverId> ids)
        {
            object[] operationArgs = { ids };
            Executor.RunLicensed(() => InternalAdminApi.DeleteDrivers(ids), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public QueryPage<ProfileInfo> NextProfiles(PageProperties pageProperties)
        {
            object[] operationArgs = { pageProperties };
            return Executor.RunNonLicensed(() => InternalAdminApi.NextProfiles(pageProperties), operationArgs);
        }

        /// <summary>
        /// Takes an explicit list of ids instead of a page request, so the caller controls exactly
        /// which profiles come back.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListDriverStore")]
        public IList<ProfileInfo> GetProfiles(IList<ProfileId> profileIds)
        {
            object[] operationArgs = { profileIds };
            return Executor.RunNonLicensed(() => InternalAdminApi.GetProfiles(profileIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public ProfileId AddProfile(String name, String description, FilterExpression filterExpression, IList<FolderId> folderIds)
        {
            object[] operationArgs = { name, description, filterExpression, folderIds };
            return Executor.RunLicensed(() => InternalAdminApi.AddProfile(name, description, filterExpression, folderIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void UpdateProfileInfo(ProfileId profileId, String name, String description)
        {
            object[] operationArgs = { profileId, name, description };
            Executor.RunLicensed(() => InternalAdminApi.UpdateProfileInfo(profileId, name, description), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds)
        {
            object[] operationArgs = { profileId, folderIds };
            Executor.RunLicensed(() => InternalAdminApi.UpdateProfileFolders(profileId, folderIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression)
        {
            object[] operationArgs = { profileId, filterExpression };
            Executor.RunLicensed(() => InternalAdminApi.UpdateProfileFilter(profileId, filterExpression), operationArgs);
        }

        /// <summary>
        /// Removes profiles by an id list. RemoveProfileByName below offers the same removal keyed
        /// by a single name.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void RemoveProfiles(IList<ProfileId> profileIds)
        {
            object[] operationArgs = { profileIds };
            Executor.RunLicensed(() => InternalAdminApi.RemoveProfiles(profileIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void RemoveProfileByName(String profileName)
        {
            object[] operationArgs = { profileName };
            Executor.RunLicensed(() => InternalAdminApi.RemoveProfileByName(profileName), operationArgs);
        }

        /// <summary>
        /// CancelTasks, PauseTasks and ResumeTasks share the AdministerCvds role and the same
        /// shape. Each hands a TaskId list to its internal counterpart through RunLicensed.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void CancelTasks(IList<TaskId> taskIds)
        {
            object[] operationArgs = { taskIds };
            Executor.RunLicensed(() => InternalAdminApi.CancelTasks(taskIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void PauseTasks(IList<TaskId> taskIds)
        {
            object[] operationArgs = { taskIds };
            Executor.RunLicensed(() => InternalAdminApi.PauseTasks(taskIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void ResumeTasks(IList<TaskId> taskIds)
        {
            object[] operationArgs = { taskIds };
            Executor.RunLicensed(() => InternalAdminApi.ResumeTasks(taskIds), operationArgs);
        }

        /// <summary>
        /// Although it moves files, this method demands AdministerDriverStore, and it returns the
        /// TaskInfo of the move.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public TaskInfo MoveServiceFiles(int volumeId)
        {
            object[] operationArgs = { volumeId };
            return Executor.RunLicensed(() => InternalAdminApi.MoveServiceFiles(volumeId), operationArgs);
        }

        /// <summary>
        /// Both serverId and newVolume are passed through unchecked. The wrapper returns nothing,
        /// so failures surface only as exceptions.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void MoveSis2Data(int serverId, string newVolume)
        {
            object[] operationArgs = { serverId, newVolume };
            Executor.RunLicensed(() => InternalAdminApi.MoveSis2Data(serverId, newVolume), operationArgs);
        }

        /// <summary>
        /// Cancels layer assignments by their long ids. These are separate from TaskId values, so
        /// they cannot be passed to CancelTasks.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void CancelLayerAssignments(IList<long> assignmentIds)
        {
            object[] operationArgs = { assignmentIds };
            Executor.RunLicensed(() => InternalAdminApi.CancelLayerAssignments(assignmentIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public ContainerDriverInfo GetContainerProfileInfo(ContainerId containerId)
        {
            object[] operationArgs = { containerId };
            // A read under ListCvds, so it goes through RunNonLicensed like the driver store
            // listings.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetContainerProfileInfo(containerId), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDriverStore")]
        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
        {
            object[] operationArgs = { driverIds, enabled };
            // One enabled flag applies to every driver id in the list. Enabling some drivers and
            // disabling others takes two calls.
            Executor.RunLicensed(() => InternalAdminApi.SetDriverEnabled(driverIds, enabled), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "SupportCvds")]
        public void SetDriverLibrary(IList<PvdId> pvdIds)
        {
            object[] operationArgs = { pvdIds };
            Executor.RunLicensed(() => InternalAdminApi.SetDriverLibrary(pvdIds), operationArgs);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
        public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds)
        {
            object[] operationArgs = {collectionIds};
            return Executor.RunLicensed(() => InternalAdminApi.ValidateSetCollectionDriverLibrary(collectionIds), operationArgs);
        }

        #endregion
    }
}
