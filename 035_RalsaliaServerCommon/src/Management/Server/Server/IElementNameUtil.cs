/*
 * Turns identifiers and entities into display strings. Many members come in overload families: an
 * id alone, an id with its already loaded entity, a list, or a ready-made string detail, and the
 * argument types pick which one runs. Every member returns a string except AppendLayerDetails,
 * which writes into a caller's StringBuilder so several layer sections can be built in one buffer.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IElementNameUtil
    {

        /// <summary>
        /// Takes the same configuration values as
        /// IAuditEventGenerator.AuditConfigureBranchReflector, plus the Container entity.
        /// </summary>
        string BranchReflectorConfigurationDetails(ContainerId containerId, Container container, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive);
        string ContainerDetails(ContainerId containerId, Container container);
        string ContainerListDetails(IList<ContainerId> containerIds);

        /// <summary>
        /// Pairs such as TaskId with Task let a caller pass an entity it already holds; the
        /// signature does not say whether that entity may be null.
        /// </summary>
        string TaskDetails(TaskId taskId, Task task);
        
        string CollectionName(CollectionId collectionId, Collection collection);
        string CollectionDetails(CollectionId collectionId, Collection collection);
        /// <summary>
        /// A CollectionDetails overload also takes a plain string, so a null literal argument is
        /// ambiguous against this IList&lt;Collection&gt; overload and will not compile.
        /// </summary>
        string CollectionDetails(IList<Collection> collections);
        string CollectionDetails(string details);
        
        string CvdDetails(PvdId pvdId, Pvd pvd);
        string CvdListDetails(IList<PvdId> pvdsId);
        /// <summary>
        /// Adds a CvdIntegrityMode argument to the PvdId list form.
        /// </summary>
        string CvdListDetailsForCvdIntegrity(IList<PvdId> pvdsId, CvdIntegrityMode mode);
        string CvdListDetails(IList<Pvd> pvds);
        
        string BiDetails(ImageIdentifier biIdentifier, BaseImage baseImage);
        string BiName(ImageIdentifier identifier);
        string BiDetails(String name, LayerType layerType);
        string BiDetails(ImageIdentifier identifier);
        string BiDetails(String name, ImageVersion version, LayerType type);
        string BiListDetails(IList<BaseImage> baseImages);

        string LayerGroupDetail(LayerGroupId layerGroupId);
        string LayerGroupDetail(LayerGroup layerGroup);
        
        string VolumeDetails(int volumeId, Volume volume);
        String VolumeDetails(String name, String path);
        string VolumesListDetails(IList<int> volumeIds);
        /// <summary>
        /// Turns the volume state enums into names; VolumeUserState is also the value recorded by
        /// AuditChangeVolumeUserState.
        /// </summary>
        string VolumeStateName(VolumeState volumeState);
        string VolumeUserStateName(VolumeUserState volumeState);

        string RoleDetails(string details);
        string GroupDetails(GroupId groupId);
        String GroupDetails(String details);

        string ArchiveDetails(DateTime time);
        
        String PolicyDetails(String details);
        String BiRulesDetails(string details);
        String BiRulesDetails(BIRulesId biRulesId, BiRulesDetails biRulesDetails);
        String GetBiRulesName(BIRulesId biRulesId, BiRulesDetails biRulesDetails);

        String GetPolicyName(PolicyIdentifier identifier);
        String PolicyDetails(PolicyIdentifier policyIdentifier);
        String PolicyDetails(PolicyIdentifier policyIdentifier, Policy policy);
        
        string RoleDetails(RoleId roleId);
        string ServerRegistrationDetails(Guid serverGuid);
        
        String ServerDetails(int serverId, int connections);
        string ServerDetails(int serverId);

        String ReportDetails(Report report);

        string FolderDetails(string details);
        string FolderDetails(FolderId folderId);
        string DriverDetails(Driver driver);
        String ProfileDetails(String name);
        String ProfileDetails(ProfileId profileId);
        String ProfileDetails(Profile profile);
        string PathDetails(string path);
        string ActivationUserDetails(string user);
        string LicenseKeyDetails(LicenseKey key);
        String CvdUserBindingDetails(CvdUserBinding updatedBinding);

        string DomainDetails(DomainInfo domainInfo);
        string ModifiedLayerDetails(IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds);
        string ModifiedLayerDetails(PvdId cvdId, ImageIdentifier baseImageId, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds);
        /// <summary>
        /// header is a label given by the caller, and layerIds holds BaseImage entities rather than
        /// ImageIdentifier values.
        /// </summary>
        void AppendLayerDetails(StringBuilder layerDetails, string header, IEnumerable<BaseImage> layerIds);


        string EdgeServerDetails(GatewayServerNode node);
        string BandwidthLimitDetails(SubnetBandwidthLimitInfo subnetLimit);
    }
}
