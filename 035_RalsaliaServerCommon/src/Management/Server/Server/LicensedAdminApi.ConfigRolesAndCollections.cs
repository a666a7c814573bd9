/*
 * Forwards admin requests for servers, gateways, configuration, volumes, CVDs, base images,
 * policies, security roles and groups, licensing, logging and collections to the matching
 * InternalAdminApi method. Every public method first makes a PrincipalPermission demand for one
 * named role, so the delegate runs only for callers whose current principal is in that role. Each
 * call then goes through Executor, using either RunLicensed or RunNonLicensed. Most calls also
 * hand the executor their arguments after the lambda, and results come back unchanged. No state is
 * kept here; every method is a single stateless hop.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server
{
	public partial class LicensedAdminApi: IAdminApi
	{
		/// <summary>
		/// The attribute is checked against the thread's current principal before the body runs,
		/// and a caller outside the role gets a SecurityException instead of a call. This method
		/// runs through RunNonLicensed even though its role is AdministerLicense, so the executor
		/// path does not follow from the role.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void ForceUnmountVolumes(IList<Int32> volumeIds)
		{
			Executor.RunNonLicensed(() => InternalAdminApi.ForceUnmountVolumes(volumeIds), volumeIds);
		}

		/// <summary>
		/// A single start flag travels with the whole list of server ids, so one call starts or
		/// stops every listed server together.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void StartStopServer(IList<Int32> serverId, bool start)
		{
			Executor.RunLicensed(() => InternalAdminApi.StartStopServer(serverId, start), serverId, start);
		}

		/// <summary>
		/// Removing servers and removing gateway servers are separate calls with separate id lists,
		/// both under the AdministerLicense role.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void RemoveServers(IList<Int32> serverIds)
		{
			Executor.RunLicensed(() => InternalAdminApi.RemoveServers(serverIds), serverIds);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void RemoveGatewayServers(IList<Int32> gatewayServerIds)
		{
			Executor.RunLicensed(() => InternalAdminApi.RemoveGatewayServers(gatewayServerIds), gatewayServerIds);
		}

		/// <summary>
		/// The whole gateway node object is forwarded, and it is also handed to the executor as the
		/// only extra argument.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void UpdateGatewayStatus(GatewayServerNode node)
		{
			Executor.RunLicensed(() => InternalAdminApi.UpdateGatewayStatus(node), node);
		}

		/// <summary>
		/// Reading configuration needs only the ListLicense role, while SetConfigParams below needs
		/// AdministerLicense.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
		public Dictionary<String, String> GetConfigParams()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetConfigParams());
		}

		/// <summary>
		/// The group name is passed through as given; any filtering by group happens inside
		/// InternalAdminApi.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
		public Dictionary<String, String> GetConfigParamsByGroup(String group)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetConfigParamsByGroup(group), group);
		}

		/// <summary>
		/// Validation problems come back as a list rather than an exception, so callers must
		/// inspect the returned list to learn whether the settings were accepted.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public IList<ValidationProblem> SetConfigParams(Dictionary<String, String> configParams)
		{
			return Executor.RunLicensed(() => InternalAdminApi.SetConfigParams(configParams), configParams);
		}

		/// <summary>
		/// Both the user name and the password are handed to the executor as extra arguments as
		/// well as to the inner call.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public IList<ValidationProblem> ValidateDomainCredentials(String user, String password)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ValidateDomainCredentials(user, password), user, password);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
		public String GetConfigParam(String key)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetConfigParam(key), key);
		}

		/// <summary>
		/// Listing work queue entities is gated by ListTasks, a different role from the one for CVD
		/// listings.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListTasks")]
		public IList<WorkQueueEntityInfo> ListWorkQueueEntities()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ListWorkQueueEntities());
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public AdData ListAdData()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ListAdData());
		}

		/// <summary>
		/// The container id selects which AD groups are listed, and it is also passed to the
		/// executor.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public IList<AdGroupInfo> ListAdGroups(ContainerId containerId)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ListAdGroups(containerId), containerId);
		}

		/// <summary>
		/// Volume removal returns a list of TaskInfo rather than void, so the caller receives task
		/// records describing the work.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public IList<TaskInfo> RemoveVolumes(IList<Int32> ids)
		{
			return Executor.RunLicensed(() => InternalAdminApi.RemoveVolumes(ids), ids);
		}

		/// <summary>
		/// All listed PVDs go to the one target volume id in a single TaskInfo.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public TaskInfo MoveCvdVolume(IList<PvdId> pvds, Int32 volumeId)
		{
			return Executor.RunLicensed(() => InternalAdminApi.MoveCvdVolume(pvds, volumeId), pvds, volumeId);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
		public TaskInfo ArchiveCvd(IList<PvdId> cvdIds)
		{
			return Executor.RunLicensed(() => InternalAdminApi.ArchiveCvd(cvdIds), cvdIds);
		}

		/// <summary>
		/// Archiving reference CVDs needs AdministerReferenceCvds, while ArchiveCvd above needs
		/// AdministerCvds, so each kind is gated by its own role.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
		public TaskInfo ArchiveReferenceCvd(IList<PvdId> cvdIds)
		{
			return Executor.RunLicensed(() => InternalAdminApi.ArchiveReferenceCvd(cvdIds), cvdIds);
		}

		/// <summary>
		/// All three identifiers, base image, container and policy, are forwarded and handed to the
		/// executor together.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
		public TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier)
		{
			return Executor.RunLicensed(() => InternalAdminApi.CreateReferenceCvdFromBi(baseImageIdentifier, containerId, policyIdentifier), baseImageIdentifier, containerId, policyIdentifier);
		}
		/// <summary>
		/// The count for a base image id is read under ListCvds, not ListBaseImages.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public Int32 CountBaseImagePvds(Int32 baseImageId)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.CountBaseImagePvds(baseImageId), baseImageId);
		}
		[PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
		public IList<BaseImageInfo> GetBiVersionsByName(String name)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetBiVersionsByName(name), name);
		}

		/// <summary>
		/// Removals and additions for one PVD travel in one call, and the Boolean result from
		/// InternalAdminApi is returned as is.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
		public bool ChangeCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo)
		{
			return Executor.RunLicensed(() => InternalAdminApi.ChangeCollections(pvdId, collectionsRemovedFrom, collectionsAddedTo), pvdId, collectionsRemovedFrom, collectionsAddedTo);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
		public void CancelPendingLayers(IList<PvdId> pvdIdList)
		{
			Executor.RunLicensed(() => InternalAdminApi.CancelPendingLayers(pvdIdList), pvdIdList);
		}

		/// <summary>
		/// Paging state lives in PageProperties, which the caller supplies for each request.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public QueryPage<AssignmentInfo> NextAssignments(PageProperties properties)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.NextAssignments(properties), properties);
		}

		/// <summary>
		/// Same paging as NextAssignments, narrowed by an integer collection id.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties properties, Int32 collectionId)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.NextCollectionAssignments(properties, collectionId), properties, collectionId);
		}

		/// <summary>
		/// The id here is Int64 and is passed with the page properties.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public QueryPage<AssignmentInfo> GetAssignmentsPageOf(PageProperties properties, Int64 id)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetAssignmentsPageOf(properties, id), properties, id);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public IList<AssignmentInfo> GetAssignments(IList<Int64> assignmentIds)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetAssignments(assignmentIds), assignmentIds);
		}

		/// <summary>
		/// The license bytes are captured only by the lambda; no extra argument is handed to the
		/// executor for this call.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
		public LicenseInfo GetLicenseContent(Byte[] data)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetLicenseContent(data));
		}

		/// <summary>
		/// As with GetLicenseContent, the serial string is captured by the lambda and not passed to
		/// the executor separately.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
		public LicenseInfo GetSerialContent(String serial)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetSerialContent(serial));
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
		public LicenseInfo GetLicenseInfo()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetLicenseInfo());
		}

		/// <summary>
		/// This is the only method in the class that demands the Administrators role.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "Administrators")]
		public Byte[] GetStaticMinimalSetContent()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetStaticMinimalSetContent());
		}

		/// <summary>
		/// The device id is the only input; the inner call does the per-identifier version
		/// selection.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
		public IList<BaseImageInfo> ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(deviceId), deviceId);
		}

		/// <summary>
		/// Policy removal is gated by AdministerPolicies and runs through RunLicensed.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerPolicies")]
		public void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers)
		{
			Executor.RunLicensed(() => InternalAdminApi.RemovePolicies(policyIdentifiers), policyIdentifiers);
		}

		/// <summary>
		/// The report comes back as a single string from InternalAdminApi under the ViewDashboard
		/// role.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ViewDashboard")]
		public String GetNetworkSavingsReport()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetNetworkSavingsReport());
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "ViewDashboard")]
		public String GetCommonServerConfig()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetCommonServerConfig());
		}

		/// <summary>
		/// Reading the bandwidth limiting configuration demands AdministerLicense, unlike the other
		/// configuration reads above that need only ListLicense.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public String GetBandwidthLimitingConfig()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.GetBandwidthLimitingConfig());
		}

		/// <summary>
		/// The flag is forwarded unchanged and decides whether role permissions are loaded as well.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListSecurityRoles")]
		public IList<RoleInfo> ListRoles(Boolean loadPermissions)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ListRoles(loadPermissions), loadPermissions);
		}

		/// <summary>
		/// The new role's id is returned so it can be used right away with SetRolePermissions or
		/// AddGroup.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerSecurityRoles")]
		public RoleId AddRole(String name, String description)
		{
			return Executor.RunLicensed(() => InternalAdminApi.AddRole(name, description), name, description);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerSecurityRoles")]
		public Boolean RemoveRole(RoleId roleId)
		{
			return Executor.RunLicensed(() => InternalAdminApi.RemoveRole(roleId), roleId);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerSecurityRoles")]
		public void UpdateRoleInfo(RoleId roleId, String name, String description)
		{
			Executor.RunLicensed(() => InternalAdminApi.UpdateRoleInfo(roleId, name, description), roleId, name, description);
		}

		/// <summary>
		/// Permissions are set for one role id in one call, and the Boolean result comes back
		/// unchanged.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerSecurityRoles")]
		public Boolean SetRolePermissions(RoleId roleId, PermissionsListInfo permissions)
		{
			return Executor.RunLicensed(() => InternalAdminApi.SetRolePermissions(roleId, permissions), roleId, permissions);
		}

		/// <summary>
		/// A group is created with the id of an existing role, so AddRole must have produced that
		/// id first.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerSecurityGroups")]
		public GroupId AddGroup(String name, RoleId roleId)
		{
			return Executor.RunLicensed(() => InternalAdminApi.AddGroup(name, roleId), name, roleId);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerSecurityGroups")]
		public Boolean RemoveGroups(IList<GroupId> groupIds)
		{
			return Executor.RunLicensed(() => InternalAdminApi.RemoveGroups(groupIds), groupIds);
		}

		/// <summary>
		/// Dashboard statistics share the ViewDashboard role with the report and common server
		/// config reads.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ViewDashboard")]
		public DashBoardInfo DashboardStats()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.DashboardStats());
		}

		/// <summary>
		/// The log level string is passed through unchecked here and runs through RunNonLicensed.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void SetLogLevel(String level)
		{
			Executor.RunNonLicensed(() => InternalAdminApi.SetLogLevel(level), level);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void UpdateLogParameters()
		{
			Executor.RunNonLicensed(() => InternalAdminApi.UpdateLogParameters());
		}
		/// <summary>
		/// The dump arguments string is forwarded unchanged, and nothing is returned to the caller.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void DumpServerInfo(String dumpArgs)
		{ 
			Executor.RunNonLicensed(() => InternalAdminApi.DumpServerInfo(dumpArgs),dumpArgs);
		}

		/// <summary>
		/// All SSL settings for one server id go in one call, and every value is also handed to the
		/// executor.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
		public void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName)
		{
			Executor.RunLicensed(() => InternalAdminApi.SetSslParameters(serverId, useSslTransport, serverBindPort, findCertificateBySubjectName, findCertificateByIssuerName), serverId, useSslTransport, serverBindPort, findCertificateBySubjectName, findCertificateByIssuerName);
		}

		/// <summary>
		/// The returned CollectionId identifies the new collection for the collection CVD calls
		/// below.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollections")]
		public CollectionId AddCollection(String name, String description, FilterExpression filter)
		{
			return Executor.RunLicensed(() => InternalAdminApi.AddCollection(name, description, filter), name, description, filter);
		}
		/// <summary>
		/// Name, description and filter are replaced together for the given collection id.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollections")]
		public void UpdateCollectionInfo(CollectionId id, String name, String description, FilterExpression filterExpression)
		{
			Executor.RunLicensed(() => InternalAdminApi.UpdateCollectionInfo(id, name, description, filterExpression), id, name, description, filterExpression);
		}
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollections")]
		public Boolean RemoveCollection(CollectionId collectionId)
		{
			return Executor.RunLicensed(() => InternalAdminApi.RemoveCollection(collectionId), collectionId);
		}

		/// <summary>
		/// Changing a collection's membership needs AdministerCollectionCvds, while creating or
		/// removing a collection needs AdministerCollections.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
		public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds)
		{
			Executor.RunLicensed(() => InternalAdminApi.AddCvdsToCollection(collectionId, pvds), collectionId, pvds);
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
		public void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds)
		{
			Executor.RunLicensed(() => InternalAdminApi.RemoveCvdsFromCollection(collectionId, pvds), collectionId, pvds);
		}

		/// <summary>
		/// Unlike NextCollections, this returns every collection at once without PageProperties.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public IList<CollectionInfo> ListAllCollections()
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.ListAllCollections());
		}

		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.NextCollections(pageProperties), pageProperties);
		}

		/// <summary>
		/// Same inputs as NextCollections; the difference in the returned page is decided by the
		/// InternalAdminApi method.
		/// </summary>
		[PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
		public QueryPage<CollectionInfo> NextCollectionsWithCount(PageProperties pageProperties)
		{
			return Executor.RunNonLicensed(() => InternalAdminApi.NextCollectionsWithCount(pageProperties), pageProperties);
		}

	}
}
