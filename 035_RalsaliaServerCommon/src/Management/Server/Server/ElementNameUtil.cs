using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Names the elements an operation touches, for audit events, task descriptions and report
    /// details: "Label: name (id)". An element given only by id is looked up in storage; one that
    /// is not found is named by its id alone.
    /// </summary>
    public class ElementNameUtil : IElementNameUtil
    {
        internal readonly IStorage storage;
        internal readonly ICommonStorageOperations commonStorageOperations;
        internal readonly IManagementStorageOperations managementStorageOperations;

        public ElementNameUtil(IStorage storage)
            : this(storage, ManagementEnvironment.GetCommonStorageOperations(), ManagementEnvironment.GetManagementStorageOperations())
        {
        }

        public ElementNameUtil(IServerCommonEnvironment serverCommonEnvironment)
            : this(serverCommonEnvironment.Storage, serverCommonEnvironment.CommonStorageOperations, serverCommonEnvironment.ManagementStorageOperations)
        {
        }

        private ElementNameUtil(IStorage storage, ICommonStorageOperations commonStorageOperations, IManagementStorageOperations managementStorageOperations)
        {
            this.storage = storage;
            this.commonStorageOperations = commonStorageOperations;
            this.managementStorageOperations = managementStorageOperations;
        }

        private static string Named(string label, string name, object id)
        {
            return string.IsNullOrEmpty(name) ? string.Format("{0}: {1}", label, id) : string.Format("{0}: {1} ({2})", label, name, id);
        }

        private static string List(string label, IEnumerable<string> names)
        {
            return label + ": " + string.Join(", ", names.ToArray());
        }

        private T Query<T>(Func<NHibernate.ISession, T> query) where T : class
        {
            try
            {
                return storage.RunQuery(query);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string BranchReflectorConfigurationDetails(ContainerId containerId, Container container, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive)
        {
            return string.Format("{0}, Max Connections: {1}, Cache Size (GB): {2}, Subnets: {3}, Cache Drive: {4}", ContainerDetails(containerId, container),
                                 maxConnections, cacheSizeInGb, subnets == null ? string.Empty : string.Join(" ", subnets), cacheDrive);
        }

        public string ContainerDetails(ContainerId containerId, Container container)
        {
            return Named(ManagementStrings.Device(), container == null ? null : container.MachineName, containerId);
        }

        public string ContainerListDetails(IList<ContainerId> containerIds)
        {
            var containers = Query(s => containerIds.Select(x => commonStorageOperations.GetContainer(s, x)).ToList()) ?? new List<Container>();
            return List(ManagementStrings.Devices(), containerIds.Select((x, i) => i < containers.Count && containers[i] != null ? Named(ManagementStrings.Device(), containers[i].MachineName, x) : x.ToString()));
        }

        public string TaskDetails(TaskId taskId, Task task)
        {
            return Named(ManagementStrings.Task(), task == null ? null : task.Name.ToString(), taskId);
        }

        public string CollectionName(CollectionId collectionId, Collection collection)
        {
            return collection == null ? collectionId.ToString() : collection.Name;
        }

        public string CollectionDetails(CollectionId collectionId, Collection collection)
        {
            return Named(ManagementStrings.Collections(), collection == null ? null : collection.Name, collectionId);
        }

        public string CollectionDetails(IList<Collection> collections)
        {
            return List(ManagementStrings.Collections(), collections.Select(x => x.Name));
        }

        public string CollectionDetails(string details)
        {
            return ManagementStrings.Collections() + ": " + details;
        }

        public string CvdDetails(PvdId pvdId, Pvd pvd)
        {
            return Named(ManagementStrings.Cvd(), pvd == null ? null : pvd.Name, pvdId);
        }

        public string CvdListDetails(IList<PvdId> pvdsId)
        {
            var cvds = Query(s => managementStorageOperations.GetCvds(s, pvdsId)) ?? new List<Pvd>();
            return List(ManagementStrings.Cvds(), pvdsId.Select(id => CvdDetails(id, cvds.FirstOrDefault(x => Equals(x.PvdId, id)))));
        }

        public string CvdListDetailsForCvdIntegrity(IList<PvdId> pvdsId, CvdIntegrityMode mode)
        {
            return CvdListDetails(pvdsId) + ", " + ManagementStrings.Type() + ": " + mode;
        }

        public string CvdListDetails(IList<Pvd> pvds)
        {
            return List(ManagementStrings.Cvds(), pvds.Select(x => CvdDetails(x.PvdId, x)));
        }

        public string BiDetails(ImageIdentifier biIdentifier, BaseImage baseImage)
        {
            return baseImage == null ? BiDetails(biIdentifier) : BiDetails(baseImage.Name, baseImage.GetVersion(), baseImage.LayerType);
        }

        public string BiName(ImageIdentifier identifier)
        {
            var layer = Query(s => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, true));
            return layer == null ? identifier.ToStringNoGuid() : layer.Name;
        }

        public string BiDetails(string name, LayerType layerType)
        {
            return LayerLabel(layerType) + ": " + name;
        }

        public string BiDetails(ImageIdentifier identifier)
        {
            var layer = Query(s => commonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, true));
            return layer == null ? ManagementStrings.Layer() + ": " + identifier.ToStringNoGuid() : BiDetails(layer.Name, layer.GetVersion(), layer.LayerType);
        }

        public string BiDetails(string name, ImageVersion version, LayerType type)
        {
            return string.Format("{0}: {1} ({2})", LayerLabel(type), name, version);
        }

        public string BiListDetails(IList<BaseImage> baseImages)
        {
            return List(ManagementStrings.Layers(), baseImages.Select(x => string.Format("{0} ({1})", x.Name, x.GetVersion())));
        }

        public string BiListDetails(IList<ImageIdentifier> identifiers)
        {
            return string.Join(", ", identifiers.Select(BiDetails));
        }

        private static string LayerLabel(LayerType type)
        {
            return type == LayerType.App ? ManagementStrings.AppLayer() : ManagementStrings.BaseLayer();
        }

        public string LayerGroupDetail(LayerGroupId layerGroupId)
        {
            var group = Query(s => commonStorageOperations.GetLayerGroup(s, layerGroupId));
            return group == null ? layerGroupId.ToString() : LayerGroupDetail(group);
        }

        public string LayerGroupDetail(LayerGroup layerGroup)
        {
            return ManagementStrings.Layers() + ": " + layerGroup.Name;
        }

        public string VolumeDetails(int volumeId, Volume volume)
        {
            return Named(ManagementStrings.Volume(), volume == null ? null : volume.Name, volumeId);
        }

        public string VolumeDetails(string name, string path)
        {
            return string.Format("{0}: {1}, {2}: {3}", ManagementStrings.Volume(), name, ManagementStrings.Path(), path);
        }

        public string VolumesListDetails(IList<int> volumeIds)
        {
            var volumes = Query(s => commonStorageOperations.GetVolumes(s, volumeIds)) ?? new List<Volume>();
            return List(ManagementStrings.Volumes(), volumeIds.Select(id => VolumeDetails(id, volumes.FirstOrDefault(x => x.Id == id))));
        }

        public string VolumeStateName(VolumeState volumeState)
        {
            return volumeState.ToString();
        }

        public string VolumeUserStateName(VolumeUserState volumeState)
        {
            return volumeState.ToString();
        }

        public string RoleDetails(string details)
        {
            return "Role: " + details;
        }

        public string GroupDetails(GroupId groupId)
        {
            var group = Query(s => commonStorageOperations.GetGroup(s, groupId));
            return group == null ? GroupDetails(groupId.ToString()) : GroupDetails(group.Name);
        }

        public string GroupDetails(string details)
        {
            return "Group: " + details;
        }

        public string ArchiveDetails(DateTime time)
        {
            return ManagementStrings.Archive() + ": " + time.ToString("u");
        }

        public string PolicyDetails(string details)
        {
            return "Policy: " + details;
        }

        public string BiRulesDetails(string details)
        {
            return ManagementStrings.LayerRules() + ": " + details;
        }

        public string BiRulesDetails(BIRulesId biRulesId, BiRulesDetails biRulesDetails)
        {
            return BiRulesDetails(GetBiRulesName(biRulesId, biRulesDetails));
        }

        public string GetBiRulesName(BIRulesId biRulesId, BiRulesDetails biRulesDetails)
        {
            return biRulesDetails == null ? biRulesId.ToString() : biRulesDetails.Name;
        }

        public string GetPolicyName(PolicyIdentifier identifier)
        {
            var policy = Query(s => commonStorageOperations.GetPolicyByIdentifier(s, identifier, true));
            return policy == null ? identifier.ToString() : policy.Name;
        }

        public string PolicyDetails(PolicyIdentifier policyIdentifier)
        {
            return PolicyDetails(GetPolicyName(policyIdentifier) + " (" + policyIdentifier + ")");
        }

        public string PolicyDetails(PolicyIdentifier policyIdentifier, Policy policy)
        {
            return policy == null ? PolicyDetails(policyIdentifier) : PolicyDetails(policy.Name + " (" + policyIdentifier + ")");
        }

        public string RoleDetails(RoleId roleId)
        {
            var role = Query(s => managementStorageOperations.GetRole(s, roleId, false));
            return role == null ? RoleDetails(roleId.ToString()) : RoleDetails(role.Name);
        }

        public string ServerRegistrationDetails(Guid serverGuid)
        {
            return ManagementStrings.Server() + ": " + serverGuid;
        }

        public string ServerDetails(int serverId, int connections)
        {
            return ServerDetails(serverId) + ", Connections: " + connections;
        }

        public string ServerDetails(int serverId)
        {
            return ManagementStrings.Server() + ": " + serverId;
        }

        public string ReportDetails(Report report)
        {
            return Named("Report", report.Name, report.ReportId);
        }

        public string FolderDetails(string details)
        {
            return ManagementStrings.Folder() + ": " + details;
        }

        public string FolderDetails(FolderId folderId)
        {
            var folder = Query(s => managementStorageOperations.GetFolder(s, folderId));
            return Named(ManagementStrings.Folder(), folder == null ? null : folder.Name, folderId);
        }

        public string DriverDetails(Driver driver)
        {
            return ManagementStrings.Driver() + ": " + ManagementStrings.DriverDetails(driver.Provider, driver.ClassName, driver.Version);
        }

        public string ProfileDetails(string name)
        {
            return ManagementStrings.profile() + ": " + name;
        }

        public string ProfileDetails(ProfileId profileId)
        {
            var profile = Query(s => managementStorageOperations.GetProfile(s, profileId));
            return Named(ManagementStrings.profile(), profile == null ? null : profile.Name, profileId);
        }

        public string ProfileDetails(Profile profile)
        {
            return ProfileDetails(profile.Name);
        }

        public string PathDetails(string path)
        {
            return ManagementStrings.Path() + ": " + path;
        }

        public string ActivationUserDetails(string user)
        {
            return ManagementStrings.User() + ": " + user;
        }

        public string LicenseKeyDetails(LicenseKey key)
        {
            return "License Key: " + key.Name;
        }

        public string CvdUserBindingDetails(CvdUserBinding updatedBinding)
        {
            return string.Format("{0}: {1}, Web Access {0}: {2}", ManagementStrings.User(), updatedBinding.LocalUser, updatedBinding.WebAccessUser);
        }

        public string DomainDetails(DomainInfo domainInfo)
        {
            return domainInfo == null ? string.Empty : ManagementStrings.Domain() + ": " + domainInfo.DomainName;
        }

        public string ModifiedLayerDetails(IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds)
        {
            var details = new StringBuilder();
            AppendLayerDetails(details, "Added " + ManagementStrings.Layers(), Layers(addedLayerIds));
            AppendLayerDetails(details, "Removed " + ManagementStrings.Layers(), Layers(removedLayerIds));
            return details.ToString();
        }

        public string ModifiedLayerDetails(PvdId cvdId, ImageIdentifier baseImageId, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds)
        {
            var details = CvdDetails(cvdId, Query(s => commonStorageOperations.GetCvd(s, cvdId)));
            if (baseImageId != null)
            {
                details += ", " + BiDetails(baseImageId);
            }
            var layers = ModifiedLayerDetails(addedLayerIds, removedLayerIds);
            return layers.Length == 0 ? details : details + ", " + layers;
        }

        private IList<BaseImage> Layers(IList<ImageIdentifier> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return new List<BaseImage>();
            }
            return Query(s => ids.Select(x => commonStorageOperations.GetBaseImageByBiIdentifier(s, x, true)).Where(x => x != null).ToList()) ?? new List<BaseImage>();
        }

        public void AppendLayerDetails(StringBuilder layerDetails, string header, IEnumerable<BaseImage> layerIds)
        {
            var names = layerIds.Select(x => string.Format("{0} ({1})", x.Name, x.GetVersion())).ToList();
            if (names.Count == 0)
            {
                return;
            }
            if (layerDetails.Length > 0)
            {
                layerDetails.Append(", ");
            }
            layerDetails.Append(header).Append(": ").Append(string.Join(", ", names.ToArray()));
        }

        public string EdgeServerDetails(GatewayServerNode node)
        {
            return string.Format("{0}: {1}:{2}", ManagementStrings.Server(), node.Server, node.Port);
        }

        public string BandwidthLimitDetails(SubnetBandwidthLimitInfo subnetLimit)
        {
            return string.Format("{0}{1}, Download: {2}, Upload: {3}", subnetLimit.SubnetMaskV4, string.IsNullOrEmpty(subnetLimit.Site) ? string.Empty : " " + subnetLimit.Site,
                                 subnetLimit.DownloadLimit, subnetLimit.UploadLimit);
        }
    }
}
