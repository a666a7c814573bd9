/*
 * Exposes administrative operations on base images, security groups, tasks, licenses, desktop
 * policies, base-image rules, installers, branch reflectors and storage volumes. Every method has
 * the same two steps. First, a PrincipalPermission attribute demands a named role from the caller.
 * Then the body wraps the matching InternalAdminApi call in a lambda and hands it to Executor
 * through either RunLicensed or RunNonLicensed, usually passing the method's arguments again after
 * the lambda. Nothing is stored here; Executor and InternalAdminApi are the only objects these
 * methods share.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public partial class LicensedAdminApi : IAdminApi
    {
        /// <summary>
        /// SecurityAction.Demand checks the current thread principal when the method is called and
        /// throws a SecurityException if it lacks the ListBaseImages role, so neither the executor
        /// nor the inner call runs for that caller. Every method below carries one such attribute,
        /// and changing the role string changes who may call it.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageInfo> GetBIs(IList<int> biids)
        {
            // The lambda captures biids and defers the inner call until the executor invokes it.
            // biids is also passed as a trailing argument, so the executor gets the same value the
            // inner call will receive.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBIs(biids), biids);
        }

        /// <summary>
        /// Listing groups, whether by page or by id, needs ListSecurityRoles; the role argument
        /// narrows which groups the inner call returns.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListSecurityRoles")]
        public QueryPage<GroupInfo> NextGroups(RoleId role, PageProperties pageProperties)
        {
            // All paging state lives in pageProperties, which is forwarded unchanged. The
            // QueryPage returned is the inner call's result with nothing added at this layer.
            return Executor.RunNonLicensed(() => InternalAdminApi.NextGroups(role, pageProperties), role, pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListSecurityRoles")]
        public IList<GroupInfo> GetGroups(IList<GroupId> groupIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetGroups(groupIds), groupIds);
        }

        /// <summary>
        /// Task listing follows the same paging pattern as groups, under the ListTasks role.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTasks")]
        public QueryPage<TaskInfo> NextTasks(PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextTasks(pageProperties), pageProperties);
        }

        /// <summary>
        /// Looks tasks up by id; the list is forwarded as given, so duplicate or empty id lists are
        /// handled only by the inner call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListTasks")]
        public IList<TaskInfo> GetTasks(IList<TaskId> taskIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetTasks(taskIds), taskIds);
        }

        /// <summary>
        /// All four license updates need AdministerLicense and go through RunNonLicensed. They come
        /// in pairs: one takes a raw payload and one takes a serial string.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public LicenseInfo UpdateLicense(byte[] payload)
        {
            // The byte array is handed on as is, and no null or length check happens in this
            // wrapper.
            return Executor.RunNonLicensed(() => InternalAdminApi.UpdateLicense(payload), payload);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public LicenseInfo UpdateLicenseSerial(string serial)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.UpdateLicenseSerial(serial), serial);
        }

        /// <summary>
        /// The Rvm variants mirror the two methods above but call their own inner methods and
        /// return that call's LicenseInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public LicenseInfo UpdateRvmLicense(byte[] payload)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.UpdateRvmLicense(payload), payload);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public LicenseInfo UpdateRvmLicenseSerial(string serial)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.UpdateRvmLicenseSerial(serial), serial);
        }

        /// <summary>
        /// For a void inner call the lambda is a statement with no result, so it binds to an
        /// executor overload that takes a delegate returning nothing.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SetFactoryPolicy")]
        public void SetFactoryPolicy(DesktopPolicy desktopPolicy)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.SetFactoryPolicy(desktopPolicy), desktopPolicy);
        }

        /// <summary>
        /// AddPolicy returns the PolicyIdentifier that UpdatePolicyInfo, UpdatePolicy, AssignPolicy
        /// and the policy getters below take as input.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerPolicies")]
        public PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description)
        {
            return
                Executor.RunNonLicensed(() => InternalAdminApi.AddPolicy(desktopPolicy, name, description), desktopPolicy, name,
                                        description);
        }

        /// <summary>
        /// Editing a policy's name and description goes through RunLicensed, while AddPolicy above
        /// uses RunNonLicensed. The runner is fixed per method, so keep it when editing a method.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerPolicies")]
        public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description)
        {
            Executor.RunLicensed(() => InternalAdminApi.UpdatePolicyInfo(policyIdentifier, name, description), policyIdentifier, name, description);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerPolicies")]
        public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy)
        {
            // The identifier returned is the inner call's result rather than the argument echoed
            // back.
            return Executor.RunLicensed(() => InternalAdminApi.UpdatePolicy(policyIdentifier, desktopPolicy), policyIdentifier, desktopPolicy);
        }

        /// <summary>
        /// Adding rules and setting the default use RunNonLicensed; renaming and removing rules use
        /// RunLicensed. All four need AdministerBiRules.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBiRules")]
        public BIRulesId AddBiRules(BiRules biRules, string name, string description)
        {
            return
                Executor.RunNonLicensed(() => InternalAdminApi.AddBiRules(biRules, name, description), biRules, name, description);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBiRules")]
        public void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description)
        {
            Executor.RunLicensed(() => InternalAdminApi.UpdateBiRulesInfo(biRulesId, name, description), biRulesId, name, description);
        }

        /// <summary>
        /// Takes a single id, so the choice of default rules is replaced as a whole by the inner
        /// call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBiRules")]
        public void SetAsDefaultRules(BIRulesId biRulesId)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.SetAsDefaultRules(biRulesId), biRulesId);
        }

        /// <summary>
        /// The whole id list goes to one inner call instead of one call per id.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBiRules")]
        public void RemoveBiRules(IList<BIRulesId> biRulesIds)
        {
            Executor.RunLicensed(() => InternalAdminApi.RemoveBiRules(biRulesIds), biRulesIds);
        }

        /// <summary>
        /// Runs a draft of the rules against a PvdId, a base image and a list of layers, and
        /// returns the TaskInfo the inner call produces.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBiRules")]
        public TaskInfo TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId,
                                             ImageIdentifier baseImageIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            // All four arguments are both captured by the lambda and passed to the executor.
            return Executor.RunLicensed(
                () => InternalAdminApi.TestBiRulesDraft(biRulesId, pvdId, baseImageIdentifier, layerIdentifiers),
                biRulesId, pvdId, baseImageIdentifier, layerIdentifiers);
        }

        /// <summary>
        /// The bool result comes straight from the inner call; this wrapper does not interpret it.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerMinimalSet")]
        public bool AddStaticMinimalSet(byte[] payload)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.AddStaticMinimalSet(payload), payload);
        }

        /// <summary>
        /// Installer and common-files uploads need the broad Administrators role instead of a
        /// narrower named one.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Administrators")]
        public bool AddDesktopInstaller(byte[] payload)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.AddDesktopInstaller(payload), payload);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Administrators")]
        public byte[] GetDesktopInstaller()
        {
            // With no parameters, null is passed where the other methods pass their arguments.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetDesktopInstaller(), null);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Administrators")]
        public bool AddCommonFilesList(byte[] payload)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.AddCommonFilesList(payload), payload);
        }

        /// <summary>
        /// Removal also passes null but uses RunLicensed, while AddStaticMinimalSet uses
        /// RunNonLicensed.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerMinimalSet")]
        public void RemoveStaticMinimalSet()
        {
            Executor.RunLicensed(() => InternalAdminApi.RemoveStaticMinimalSet(), null);
        }

        /// <summary>
        /// Assigning a policy to ordinary volumes needs AdministerCvds, while the reference variant
        /// below needs AdministerReferenceCvds. Each list is sent to the inner call in one call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier)
        {
            Executor.RunLicensed(() => InternalAdminApi.AssignPolicy(pvdIds, policyIdentifier), pvdIds, policyIdentifier);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier)
        {
            Executor.RunLicensed(() => InternalAdminApi.AssignPolicyToReference(pvdIds, policyIdentifier), pvdIds, policyIdentifier);
        }

        /// <summary>
        /// All policy reads, including the factory policy, need ListPolicies, whereas rules content
        /// needs ListBiRules.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPolicyInfo(policyIdentifier), policyIdentifier);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPolicyContent(policyIdentifier), policyIdentifier);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public IList<DesktopPolicy> GetAllPolicyContent()
        {
            // Only the lambda is passed here, unlike GetFactoryPolicyContent, which passes null
            // after it. Overload resolution on the executor's methods picks the target from that
            // argument count.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAllPolicyContent());
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBiRules")]
        public BiRules GetBiRulesContent(BIRulesId biRulesId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBiRulesContent(biRulesId), biRulesId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListPolicies")]
        public DesktopPolicy GetFactoryPolicyContent()
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetFactoryPolicyContent(), null);
        }

        /// <summary>
        /// The Validate methods only need the ListCvds read role, and each returns the
        /// AssignmentAndDriveCompatibilityValidationResult built by its inner call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateRestore(containerId), containerId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo,
            ContainerId containerId, DomainInfo domainInfo, bool systemOnly)
        {
            // Only archiveInfo and containerId follow the lambda; domainInfo and systemOnly reach
            // the inner call through the lambda's captures alone.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateRevert(archiveInfo, containerId, domainInfo, systemOnly), archiveInfo, containerId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier), containerId, baseImageIdentifier);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId,
            PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            // All six arguments appear twice: once captured in the lambda and once passed to the
            // executor in the same order.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateRebase(containerId, pvdId, biIdentifier, addedAppLayers,
                                                          removedAppLayers, domainInfo), containerId, pvdId, biIdentifier, addedAppLayers,
                                                          removedAppLayers, domainInfo);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId,
            PvdId pvdId, DomainInfo domainInfo)
        {
            // Takes no base image or layer lists, just the container, the PvdId and the domain.
            return
                Executor.RunNonLicensed(() => InternalAdminApi.ValidateBiLessRebaseUOnly(containerId, pvdId, domainInfo), containerId, pvdId, domainInfo);
        }

        /// <summary>
        /// The single flag is sent with the whole container list in one inner call, and branch
        /// reflector changes need AdministerDevices.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDevices")]
        public void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.EnableBranchReflector(containerIds, enabled), containerIds, enabled);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDevices")]
        public void PauseBranchReflector(IList<ContainerId> containerIds, bool paused)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.PauseBranchReflector(containerIds, paused), containerIds, paused);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDevices")]
        public void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive)
        {
            // maxConnections, cacheSizeInGb, subnets and cacheDrive are forwarded with no range or
            // null check in this wrapper.
            Executor.RunNonLicensed(() => InternalAdminApi.ConfigureBranchReflector(containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive), containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive);
        }

        /// <summary>
        /// Connection limits are keyed by an int server id and need AdministerLicense, like most
        /// volume methods below.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void SetMaxConnections(int serverId, int connections)
        {
            Executor.RunLicensed(() => InternalAdminApi.SetMaxConnections(serverId, connections), serverId, connections);
        }

        /// <summary>
        /// Adding a volume goes through RunLicensed, whereas editing, mounting and unmounting one
        /// use RunNonLicensed.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void AddVolume(string name, string path, string description)
        {
            Executor.RunLicensed(() => InternalAdminApi.AddVolume(name, path, description), name, path, description);
        }

        /// <summary>
        /// The parameter keeps the name volumeDesciption and is forwarded under it. Importing needs
        /// AdministerCvds, unlike AddVolume, and returns the list of EventId values from the inner
        /// call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<EventId> ImportVolume(string volumeName, string volumePath,
            string volumeDesciption, PolicyIdentifier uploadPolicyId)
        {
            return Executor.RunLicensed(
                () =>
                InternalAdminApi.ImportVolume(volumeName, volumePath, volumeDesciption, uploadPolicyId),
                volumeName, volumePath, volumeDesciption, uploadPolicyId);
        }

        /// <summary>
        /// Volumes are addressed by int id here, while ImportVolume and AddVolume take a name and a
        /// path.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public void ExportVolume(int volumeId)
        {
            Executor.RunLicensed(() => InternalAdminApi.ExportVolume(volumeId), volumeId);
        }

        /// <summary>
        /// Cloning layers into a volume needs AdministerBaseImages and returns a TaskInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers)
        {
            return
                Executor.RunLicensed(() => InternalAdminApi.CloneLayers(volumeId, layers), volumeId, layers);
        }

        /// <summary>
        /// Export and import of system settings take an ip string and a port and return a TaskInfo.
        /// Both values are forwarded unchecked.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public TaskInfo ExportSystemSettings(string ip, int port)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ExportSystemSettings(ip, port), ip, port);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public TaskInfo ImportSystemSettings(string ip, int port)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ImportSystemSettings(ip, port), ip, port);
        }

        /// <summary>
        /// The remaining volume operations all need AdministerLicense and go through
        /// RunNonLicensed.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void UpdateVolumeInfo(int id, string name, string path, string description)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.UpdateVolumeInfo(id, name, path, description), id, name, path, description);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void MountVolumes(IList<int> ids)
        {
            // The id list is sent in a single inner call.
            Executor.RunNonLicensed(() => InternalAdminApi.MountVolumes(ids), ids);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void SetVolumeUserState(IList<int> volumeIds, VolumeUserState state)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.SetVolumeUserState(volumeIds, state), volumeIds, state);
        }

        /// <summary>
        /// The validation is a separate call that returns a list of ValidationProblem.
        /// ForceRemoveVolume does not call it, so a caller that wants the check must call this
        /// first.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateForceRemoveVolume(volumeId), volumeId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public TaskInfo ForceRemoveVolume(int volumeId)
        {
            // Returns the TaskInfo from the inner call rather than waiting for removal to finish
            // in this wrapper.
            return Executor.RunNonLicensed(() => InternalAdminApi.ForceRemoveVolume(volumeId), volumeId);
        }

        /// <summary>
        /// Unmounting takes the same id-list shape as MountVolumes and sends it in one inner call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerLicense")]
        public void UnmountVolumes(IList<int> volumeIds)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.UnmountVolumes(volumeIds), volumeIds);
        }
    }
}
