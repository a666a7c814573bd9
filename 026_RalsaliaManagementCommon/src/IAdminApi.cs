/*
 * Declares the WCF service contract that management clients call on the server. It covers
 * reporting, base images and layers, CVD and device assignment, provisioning, volumes and servers,
 * policies, collections, drivers, licensing, statistics and configuration. Reads mostly come in
 * families: a Next call takes PageProperties and returns a QueryPage, a PageOf call adds an id,
 * and a Get call fetches known ids as a plain list. Many changing operations have a Validate twin
 * with nearly the same arguments, and many batch changes return TaskInfo. No operation is one-way
 * or marks itself as starting or ending a session, so the contract forces no call order. Apart
 * from GetCommonServerConfig and GetBandwidthLimitingConfig, every operation declares both
 * LicenseFault and ManagementServerFaultCode as typed faults.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// SessionMode.Allowed lets the same contract run over bindings with or without sessions, and a
    /// session is used only where the binding supplies one. The Namespace value qualifies every
    /// message, operation and fault name on the wire, so changing it, or any operation name, breaks
    /// clients built against the current description. The order of the OperationContract and
    /// FaultContract attributes on the members below has no effect.
    /// </summary>
    [ServiceContract(Namespace = "http://Ralsalia.Config", SessionMode = SessionMode.Allowed)]
    public interface IAdminApi
    {
        /// <summary>
        /// Takes nothing and returns a plain string, so clients can only show or compare the
        /// warning text; nothing in the contract gives it structure.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof(LicenseFault))]
        string ManagementHighAvailabilityWarningMessage();

        #region Reporting

        /// <summary>
        /// Reporting-region items are addressed by a string path, unlike the ReportId-keyed report
        /// operations further down, so the two report families share no key type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ReportingParameter[] ReportingGetReportParameters(string path);

        /// <summary>
        /// The report definition travels as one byte array inside a single message, so its size is
        /// bounded on the server by the binding's receive quotas for message size and array length.
        /// The created item comes back as a ReportingCatalogItem.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof(LicenseFault))]
        ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition);

        /// <summary>
        /// Takes several paths at once and returns nothing, so success is silent and a failure
        /// reaches the caller only as one of the declared faults, for the batch as a whole.
        /// </summary>
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [OperationContract]
        void ReportingDeleteItems(IList<string> reports);

        /// <summary>
        /// Takes the current item as report next to a separate name argument, plus description and
        /// a new definition, and returns the resulting ReportingCatalogItem as the create call
        /// does.
        /// </summary>
        [FaultContract(typeof(LicenseFault))]
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition);

        /// <summary>
        /// Returns the rendered output as a Stream. WCF streams it to the client only if the
        /// binding's transfer mode allows a streamed response; otherwise the whole output is
        /// buffered, and the client should close the stream after reading. The ParameterValue array
        /// that ReportingValidateReportGeneration takes does not appear in this signature.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        Stream ReportingGenerateReport(string reportPath, string sessionId, string format, string devInfo);

        /// <summary>
        /// Takes the same reportPath and format as ReportingGenerateReport plus the ParameterValue
        /// array, and reports its outcome as a plain string rather than a result type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof(LicenseFault))]
        string ReportingValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format);

        /// <summary>
        /// The bool[] typeFileters argument is positional: each index is its own flag, so client
        /// and server must agree on the index order and array length, because nothing in the type
        /// names the entries.
        /// </summary>
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [OperationContract]
        ReportingCatalogItem[] ReportingListReports(string searchString, bool[] typeFileters);

        /// <summary>
        /// Uses the same search string as ReportingListReports but takes no flag array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ReportingCatalogItem[] ReportingListReportsByName(string searchString);

        /// <summary>
        /// Takes the same ReportServerInfo type that GetReportServerInfo returns and
        /// SetReportServerInfo accepts, so a candidate setting can be checked as a list of
        /// ValidationProblem before it is stored; the contract does not make the setter call this
        /// first.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof (LicenseFault))]
        IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo);

        #endregion

        /// <summary>
        /// The setter takes a whole EmailSettingInfo rather than single fields, so a client that
        /// edits one setting sends back a complete object, usually the one read here.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        EmailSettingInfo GetEmailSettingInfo();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof(LicenseFault))]
        void SetEmailSettingInfo(EmailSettingInfo info);

        /// <summary>
        /// Returns the object that ValidateReportServer checks and SetReportServerInfo accepts.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ReportServerInfo GetReportServerInfo();

        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof(LicenseFault))]
        void SetReportServerInfo(ReportServerInfo info);

        /// <summary>
        /// Changes only the name and description of the image named by imageIdentifier; content and
        /// version are not parameters of this call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description);

        /// <summary>
        /// Takes a list of identifiers and returns void, so a batch that fails part way can only be
        /// reported as one fault for the whole call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers);

        /// <summary>
        /// This overload and the GetBaseImage overload that takes a name and a version share one C#
        /// name. WCF requires unique operation names within a contract, so each sets Name, and
        /// clients see GetBaseImageIdentifier and GetBaseImageByName on the wire. Without either
        /// Name, building the contract description fails on the duplicate operation name.
        /// </summary>
        [OperationContract(Name = "GetBaseImageIdentifier")]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        BaseImageInfo GetBaseImage(ImageIdentifier biIdentifier);

        /// <summary>
        /// Returns every base image in one list with no paging, unlike NextBIs, so the reply grows
        /// with the image library and is bounded by the binding's maximum message size.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetAllBaseImages();

        /// <summary>
        /// Reports its outcome as a bool in the reply besides any fault, so a false result is a
        /// normal answer and not an error.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        bool RemoveTask(TaskId taskId);

        /// <summary>
        /// Name sets the wire operation to AssignContainerToAnExistingCvdWithBI, which differs from
        /// the C# method name; clients generated from metadata use the wire name, so renaming
        /// either side alone breaks them. The two layer lists carry added and removed identifiers,
        /// and uOnly and allowDecrypted are required booleans with no defaults.
        /// </summary>
        [OperationContract(Name = "AssignContainerToAnExistingCvdWithBI")]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted);

        /// <summary>
        /// Takes the same parameters as AssignContainerToAnExistingCvd but sets no Name, so its
        /// wire name is the method name itself.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted);

        /// <summary>
        /// Returns IList&lt;CvdDevicePair&gt;, while the reference variant below returns nothing,
        /// so only this call hands pairing data back in its reply. Its Name repeats the method name
        /// and only pins the wire name against a later rename of the method.
        /// </summary>
        [OperationContract(Name = "AssignContainerToNewCvd")]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<CvdDevicePair> AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId);

        /// <summary>
        /// Returns void, so a caller that needs the new reference CVDs has to query them
        /// afterwards, for example through NextReferencePvds.
        /// </summary>
        [OperationContract(Name = "AssignContainerToNewReferenceCvd")]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId);

        /// <summary>
        /// Acts on a list of container ids and returns nothing; any failure arrives as a fault for
        /// the whole list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void RejectContainers(IList<ContainerId> containersIds);

        /// <summary>
        /// ValidateRestore takes only the container id, while this call adds systemOnly and
        /// allowDecrypted, so that validation result cannot depend on those two choices.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void ConfirmRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted);

        /// <summary>
        /// Returns ContainerInfo, the same type GetContainerInfo returns, so the caller can refresh
        /// its view of the container from this reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ContainerInfo ForceUpload(ContainerId containerId);

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ContainerInfo ForceUploadReference(ContainerId containerId);

        /// <summary>
        /// Reference twin of ConfirmRestore with identical parameters.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void ConfirmReferenceRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted);

        /// <summary>
        /// Takes containers by ContainerId and returns nothing, while RemovePvds and
        /// RemoveReferencePvds take PvdId lists and return tasks.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void RemoveContainers(IList<ContainerId> containersIds);

        /// <summary>
        /// downloadOnly has a C# default of false. That default helps only callers compiled against
        /// this interface, such as a ChannelFactory proxy, which then send false; WSDL carries no
        /// defaults, so a proxy generated from metadata makes the argument required. ids and
        /// blocked share the PvdId list type, so swapping them compiles without error.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false);

        // Update of app layers is replacement of all the Cvds app layer assignment with a new list that  
        // contains the BI and the list of added layers
        // Each assignment that does not appear in the new list will be cancelled
        // For each added app layer an assignment will be created, which already exists or not
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly = false);

        /// <summary>
        /// Reference counterpart of AssignBi, taking the same ids, blocked and image arguments but
        /// no downloadOnly argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier);

        /// <summary>
        /// Mirrors UpdateAppLayers for reference CVDs and, like AssignBiToReference, has no
        /// downloadOnly argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers);

        /// <summary>
        /// Takes a single layer identifier instead of added and removed lists, and shares the ids
        /// plus blocked pair of PvdId lists with the assignment calls above.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo UpgradeToThisAppLayers(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer);

        /// <summary>
        /// Reference variant of UpgradeToThisAppLayers with identical parameters.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo UpgradeToThisAppLayersReferenceCvds(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer);

        /// <summary>
        /// Each target travels as a CvdIdDomainInfoPair, so every CVD can carry its own DomainInfo.
        /// Because the pairs come in a list, nothing in the type stops one CVD from appearing
        /// twice, whereas ValidateMigration takes a dictionary keyed by PvdId. Here downloadOnly
        /// has no default and must always be passed.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly);

        /// <summary>
        /// Here ids and blocked are ContainerId lists, not PvdId, and one DomainInfo, one policy
        /// and one volumeId apply to the whole call; downloadOnly defaults to false only for
        /// callers compiled against this interface.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);

        /// <summary>
        /// Same arguments as DeviceProvisioning plus appLayerIdentifiers.
        /// ValidateBiWithAppLayersProvisioning takes the matching containers, image, layers and
        /// domain, but not the policy, volume, blocked list or download flag.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo BaseWithAppLayersProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false);

        /// <summary>
        /// Replaces the single DomainInfo with per-device ContainerIdDomainInfoPair entries, while
        /// blocked stays a plain ContainerId list, so entries in blocked carry no domain of their
        /// own.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        TaskInfo BaseWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, int volumeId, bool downloadOnly = false);

        /// <summary>
        /// Adds a LayerGroupId to the provisioning arguments and, unlike the three provisioning
        /// calls above, has no downloadOnly parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo LayerGroupProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId);

        /// <summary>
        /// Returns AssignmentAndDriveCompatibilityValidationResult, the combined form also used by
        /// the revert, rebase and force-upload checks, rather than the lists of
        /// AssignmentCompatibilityValidationResult returned by the layer checks.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId);

        /// <summary>
        /// Takes the ExtendedArchiveInfo, DomainInfo and systemOnly that RevertCvd takes, but names
        /// the target by ContainerId where RevertCvd uses PvdId, and it has no allowDecrypted
        /// argument.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, DomainInfo domainInfo, bool systemOnly);

        /// <summary>
        /// Puts containerId before baseImageIdentifier, while CreateReferenceCvdFromBi takes the
        /// image first; the two parameter types differ, so a swapped call fails to compile instead
        /// of misbehaving.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier);

        /// <summary>
        /// Combines the arguments of AssignBi and UpdateAppLayers, a base image plus added and
        /// removed layers, and returns a list of AssignmentCompatibilityValidationResult;
        /// downloadOnly is required here.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers,bool downloadOnly);

        /// <summary>
        /// Takes only a CVD list, without the blocked list or mCleanup flag that EnforceAllLayers
        /// takes.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvds);

        /// <summary>
        /// Works on ContainerId targets with a base image and a single layer list, not added and
        /// removed lists.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);

        /// <summary>
        /// Takes an IDictionary keyed by PvdId, so each CVD can appear at most once, and the
        /// serializer sends it as key and value entries. A caller holding Migrate's pair list has
        /// to collapse duplicate CVDs before building this dictionary, or adding a repeated key
        /// throws on the client.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers);

        /// <summary>
        /// Regular and reference CVDs have separate getters with the same PvdId key and
        /// ManagementCvdInfo result, so a client has to know which kind an id names before choosing
        /// the call.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ManagementCvdInfo GetCvdInfo(PvdId pvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ManagementCvdInfo GetReferenceCvdInfo(PvdId pvdId);

        /// <summary>
        /// Returns one ContainerInfo for one id; GetContainers below fetches several at once.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ContainerInfo GetContainerInfo(ContainerId containerId);

        /// <summary>
        /// Paged listing: PageProperties describes the wanted page and the QueryPage reply carries
        /// that page of ContainerInfo, narrowed by ContainerType. GetContainersPageOf takes the
        /// same inputs plus a ContainerId, and GetContainers fetches known ids without paging.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ContainerInfo> NextContainers(ContainerType type, PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<ContainerInfo> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds);

        /// <summary>
        /// Events follow the same page-then-fetch pattern; EventId is also the key for AckEvents,
        /// DeleteEvents and GetEventException.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        QueryPage<EventInfo> NextEvents(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<EventInfo> GetEvents(IList<EventId> eventIds);

        /// <summary>
        /// Lists ReportInfo pages; GetReports, GetReportContent, GetReportData and DeleteReports
        /// take the same ReportId key.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<ReportInfo> NextReports(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ReportInfo> GetReports(IList<ReportId> reportIds);

        /// <summary>
        /// Servers, gateway servers and volumes each have their own paged Next call and list
        /// getter; volume pages hold VolumeWithCvdCount, the same type GetVolumes returns.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ServerNode> NextServers(PageProperties properties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<GatewayServerNode> NextGatewayServers(PageProperties properties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties properties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ServerNode> GetServers(IList<long> serverIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<GatewayServerNode> GetGatewayServers(IList<long> gatewayServerIds);

        /// <summary>
        /// Takes a complete GatewayServerNode and returns an int in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        int RegistGatewayServer(GatewayServerNode node);

        /// <summary>
        /// The out string is carried back in the reply next to the bool result. When the call ends
        /// in a fault no reply body is returned, so message is set only on a normal return.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool ConfigureGatewayServer(GatewayServerNode updatedNode, out string message);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<VolumeWithCvdCount> GetVolumes(IList<int> ids);

        /// <summary>
        /// Pages TransactionInfo; GetTransactions fetches by TransactionId, and NextSubTransactions
        /// takes a TransactionId to list the sub-transactions under it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties);

        /// <summary>
        /// The projection queries return pages of the generic QueryProjectionsResult instead of a
        /// typed info object, so the client reads fields from that result rather than from
        /// TransactionInfo or EventInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties);

        /// <summary>
        /// hoursBack is an int, so the window is given in whole hours, for example 24 for one day;
        /// it is the only projection query here with an argument beyond the page properties.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack); 

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties);
        /// <summary>
        /// Adds a ContainerType filter, as NextContainers does.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TransactionInfo> GetTransactions(IList<TransactionId> transactionIds);

        /// <summary>
        /// DriverId is also the key for AddDriversToFolder, RemoveDriversFromFolder, DeleteDrivers
        /// and SetDriverEnabled.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<DriverInfo> NextDrivers(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        DriverInfo GetDriverInfo(DriverId driverId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<DriverInfo> GetDrivers(IList<DriverId> driverIds);

        /// <summary>
        /// Policies are listed and fetched by int id here, while assignment, content and upgrade
        /// calls take PolicyIdentifier; GetPolicyVersions and GetLatestPolicyVersion also use the
        /// int form.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<PolicyInfo> NextPolicies(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<PolicyInfo> GetPolicies(IList<int> policyIds);

        /// <summary>
        /// BIRulesId returned by AddBiRules is the key GetBiRulesDetailsList, UpdateBiRulesInfo,
        /// SetAsDefaultRules, RemoveBiRules and TestBiRulesDraft accept.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<BIRulesDetailsInfo> NextBiRulesDetails(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BIRulesDetailsInfo> GetBiRulesDetailsList(IList<BIRulesId> biRulesIds);

        /// <summary>
        /// The CVD listings are split by kind into NextPvds, NextArchivedPvds, NextReferencePvds
        /// and NextAllPvds, all returning ManagementCvdInfo pages; the regular, reference and all
        /// kinds also have a PageOf call taking a PvdId.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        QueryPage<CvdAppLayerInfo> NextCvdAppLayers(PageProperties pageProperties);

        /// <summary>
        /// Returns pages of UserCvdQuickSearchInfo, the same type HandleUserCvdQuickSearch returns
        /// as a plain list.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<UserCvdQuickSearchInfo> NextCvds(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> GetPvdsPageOf(PageProperties pageProperties, PvdId pvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextReferencePvds(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties);

        /// <summary>
        /// Returns a dedicated status type, CvdMigrationDownloadOnlyStatusInfo, rather than
        /// ManagementCvdInfo, so these pages carry only what that type holds.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> GetReferencePvdsPageOf(PageProperties pageProperties, PvdId pvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> GetAllPvdsPageOf(PageProperties pageProperties, PvdId pvdId);

        /// <summary>
        /// Regular and reference CVDs are fetched by separate list calls with the same PvdId key,
        /// as with the single getters.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ManagementCvdInfo> GetReferencePvds(IList<PvdId> pvdIds);

        /// <summary>
        /// includeSteadyStateTransactions and includeDebugEvents are separate required booleans;
        /// the reference history call below takes the same pair.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CvdHistoryEventInfo> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents);

        /// <summary>
        /// Base images use two key shapes: int ids here and in GetBiVersions, CountBaseImagePvds,
        /// NextBiImageCvds and CaptureLayer, and ImageIdentifier in the assignment, inventory and
        /// license-key calls.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetBIs(IList<int> biids);
        
        /// <summary>
        /// Groups are paged per RoleId, the same key AddGroup binds each new group to.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<GroupInfo> NextGroups(RoleId role, PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<GroupInfo> GetGroups(IList<GroupId> groupIds);

        /// <summary>
        /// TaskId lists are also what CancelTasks, PauseTasks, ResumeTasks, GetAppCaptureTasks and
        /// GetNumberOfCvdsWithOngoingAssignmentsCountForTasks take.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<TaskInfo> NextTasks(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TaskInfo> GetTasks(IList<TaskId> taskIds);

        /// <summary>
        /// License updates come as a byte payload or a serial string, for two license kinds, and
        /// all four update calls return the resulting LicenseInfo. GetLicenseContent and
        /// GetSerialContent take the same two input shapes and also return LicenseInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo UpdateLicense(byte[] payload);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo UpdateLicenseSerial(string serial);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo UpdateRvmLicense(byte[] payload);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo UpdateRvmLicenseSerial(string serial);

        /// <summary>
        /// Takes a whole DesktopPolicy and returns nothing; GetFactoryPolicyContent returns the
        /// same type.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetFactoryPolicy(DesktopPolicy desktopPolicy);

        /// <summary>
        /// Returns the PolicyIdentifier of the added policy. UpdatePolicy also returns a
        /// PolicyIdentifier even though it receives one, while UpdatePolicyInfo, which changes only
        /// name and description, returns nothing.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy);

        /// <summary>
        /// Returns the BIRulesId for the new rules; UpdateBiRulesInfo later changes only their name
        /// and description.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        BIRulesId AddBiRules(BiRules biRules, string name, string description);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetAsDefaultRules(BIRulesId biRulesId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveBiRules(IList<BIRulesId> biRulesIds);

        /// <summary>
        /// Runs one rules set against one CVD with a chosen base image and layer list and returns a
        /// TaskInfo, so the outcome is followed as a task rather than returned in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseImageIdentifier, IList<ImageIdentifier> layerIdentifiers);

        /// <summary>
        /// The static minimal set, the desktop installer and the common files list are each sent as
        /// one byte array, so their size is bounded by the binding's message and array-length
        /// quotas; the Add calls return a bool besides any fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        bool AddStaticMinimalSet(byte[] payload);

        /// <summary>
        /// The byte array reply is bounded by the client binding's receive quotas in the same way
        /// the upload is bounded on the server.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] GetStaticMinimalSetContent();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveStaticMinimalSet();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool AddDesktopInstaller(byte[] payload);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] GetDesktopInstaller();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool AddCommonFilesList(byte[] payload);

        /// <summary>
        /// Applies one policy to many CVDs and returns nothing, unlike the base image assignments
        /// that return tasks; AssignCollectionPolicy does the same per collection but returns a
        /// bool.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier);

        /// <summary>
        /// Returns every DesktopPolicy in one unpaged list, so the reply size grows with the number
        /// of policies.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<DesktopPolicy> GetAllPolicyContent();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        BiRules GetBiRulesContent(BIRulesId biRulesId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo GetLicenseContent(byte[] data);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo GetSerialContent(string serial);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        LicenseInfo GetLicenseInfo();

                /// Returns a collection of highest version layers with highest version base images
                /// Only layers (and corresponding bi) which used on specific device is returned
                /// Layers after upgrade codes check.
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId);

        /// <summary>
        /// Takes PolicyIdentifier values, not the int ids used by GetPolicies.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers);

        /// <summary>
        /// Returns the report as a plain string rather than a ReportId or byte array.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string GetNetworkSavingsReport();

        /// <summary>
        /// Declares only ManagementServerFaultCode, so LicenseFault is not part of this operation's
        /// contract and a client cannot catch one here as a typed
        /// FaultException&lt;LicenseFault&gt;.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string GetCommonServerConfig();

        /// <summary>
        /// Declares the same single fault as GetCommonServerConfig, and its configuration also
        /// travels as a plain string.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string GetBandwidthLimitingConfig();

        /// <summary>
        /// loadPermissions is required on every call; ListRoles returns RoleInfo whether or not
        /// permissions are loaded.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<RoleInfo> ListRoles(bool loadPermissions);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        RoleId AddRole(string name, string description);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool RemoveRole(RoleId roleId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateRoleInfo(RoleId roleId, string name, string description);

        /// <summary>
        /// Takes the same PermissionsListInfo type that GetPermissions returns, and returns a bool
        /// outcome besides any fault.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        GroupId AddGroup(string name, RoleId roleId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool RemoveGroups(IList<GroupId> groupIds);

        /// <summary>
        /// Returns a list of TaskInfo rather than a single task for the batch; RemoveReferencePvds
        /// and RemoveVolumes return the same shape.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TaskInfo> RemoveReferencePvds(IList<PvdId> pvdIds);

        // If ack=false then unack
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AckEvents(IList<EventId> ids, bool ack);

        /// <summary>
        /// Takes no arguments and returns the whole DashBoardInfo in one reply.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        DashBoardInfo DashboardStats();

        /// <summary>
        /// The level is a free string, so the contract does not restrict which values a caller may
        /// send.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetLogLevel(string level);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateLogParameters();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void DumpServerInfo(string dumpArgs);

        /// <summary>
        /// Sets transport, port and the two certificate search strings for one server by int id;
        /// the strings are not checked by the contract.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName);

        // Returns the CVD\Container characteristics for containerId
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId);

        // Returns the CVD\Container agent information for containerId
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AgentInformation GetContainerAgentInfo(ContainerId containerId);

        /// <summary>
        /// A collection is created with a FilterExpression; AddCvdsToCollection and
        /// RemoveCvdsFromCollection handle explicit CVD members, and UpdateCollectionInfo can
        /// replace the filter together with name and description.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        CollectionId AddCollection(string name, string description, FilterExpression filter);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression);

        /// <summary>
        /// Returns a bool outcome besides any fault, like RemoveGroups and RemoveFolder.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool RemoveCollection(CollectionId collectionId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds);

        /// <summary>
        /// Returns every collection in one unpaged list, while NextCollections pages them.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CollectionInfo> ListAllCollections();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties);

        /// <summary>
        /// Separate operation with the same input and result type as NextCollections;
        /// GetCollectionsWithCount pairs with GetCollections the same way.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<CollectionInfo> NextCollectionsWithCount(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CollectionInfo> GetCollections(IList<CollectionId> ids);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CollectionInfo> GetCollectionsWithCount(IList<CollectionId> ids);

        // Either devicedId or biId are set
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys);

        /// <summary>
        /// Wire name GetBaseImageByName; the identifier-based overload explains why both overloads
        /// set Name.
        /// </summary>
        [OperationContract(Name = "GetBaseImageByName")]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        BaseImageInfo GetBaseImage(string name, ImageVersion version);

        /// <summary>
        /// NextCollectionCvdIds takes the same arguments but pages bare PvdId values, which can be
        /// passed straight to the calls that take IList&lt;PvdId&gt;.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties);

        /// <summary>
        /// Takes the image as an int biId together with a LayerStatus and an isBaseImage flag, so
        /// one operation pages CVDs for both base images and layers.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties);

        /// <summary>
        /// Returns a plain int count, so no page has to be fetched to size a collection.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        int CountCollectionElements(CollectionId collectionId);

        /// <summary>
        /// Looks collections up from the CVD side; ChangeCollections edits memberships from that
        /// same side.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CollectionInfo> ListCvdStaticCollections(PvdId id);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier);

        /// <summary>
        /// Pages AuditEventInfo; GetAuditEvents fetches by long ids.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties);

        // the caller is responsible for passing the entire set of ids. page filter by ids is not supported currently
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AuditEventInfo> GetAuditEvents(IList<long> ids);

        /// <summary>
        /// One bool applies to every listed container, so allowing and denying share this call;
        /// AllowCollectionNetworkOperations does the same per collection.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AllowNetworkOperations(IList<ContainerId> containerId, bool allow);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow);

        // Delete events regardless of their publish state
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void DeleteEvents(IList<EventId> ids);

        /// <summary>
        /// Deletes by FilterExpression rather than by EventId, so the set removed is whatever the
        /// filter matches when the server evaluates it.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void DeleteEventsByFilter(FilterExpression filters);

        /// <summary>
        /// Returns the exception text for one event as a plain string.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string GetEventException(EventId id);

        /// <summary>
        /// Pages bare PvdId values for a base image identifier; the reference variant below takes
        /// the same arguments.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<PvdId> NextBiPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<PvdId> NextBiPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties);

        // Upgrade policy to max version
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpgradePolicy(PolicyIdentifier policyIdentifier);

        /// <summary>
        /// Takes the same PolicyIdentifier as UpgradePolicy and returns nothing.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier);

        /// <summary>
        /// maxVersion is an ImageVersion and biId the int form of the base image key;
        /// GetPolicyVersions uses the same int plus ImageVersion shape for policies.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetBiVersions(int biId, ImageVersion maxVersion);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        MiniServerStatus GetServerStatus();

        /// <summary>
        /// Returns WorkTasks for one CVD rather than a TaskInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        WorkTasks GetRunningCvdTask(PvdId pvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ImageVersion GetLatestPolicyVersion(int policyId);

        /// <summary>
        /// resetUploadCounter is required and applies to every listed container; WakeUpCollection
        /// takes the same flag per collection.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void WakeUpContainer(IList<ContainerId> containerIds, bool resetUploadCounter);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RebuildLocalCache(IList<ContainerId> containerIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void WakeUpCollection(IList<CollectionId> collectionIds, bool resetUploadCounter);

        /// <summary>
        /// Takes PageProperties but returns a plain IList instead of a QueryPage, so the reply
        /// carries no page wrapper around the sub-transactions.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<SubTransactionInfo> ListPvdSubTransactions(PvdId pvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        PermissionsListInfo GetPermissions();

        /// <summary>
        /// Puts blocked second and mCleanup last, while EnforceBaseImageToReference puts mCleanup
        /// second and blocked last; the id lists share the PvdId type, so mixing up the two orders
        /// compiles silently.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo EnforceAllLayers(IList<PvdId> ids, IList<PvdId> blocked, bool mCleanup);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo EnforceBaseImageToReference(IList<PvdId> pvdIds, bool mCleanup, IList<PvdId> blocked);

        /// <summary>
        /// Returns System.Version rather than the ImageVersion type used for images and policies.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        Version GetServerVersion();

        /// <summary>
        /// Inventory is read per CVD by PvdId here and per base image by ImageIdentifier in
        /// GetBiMachineInventory, both as MachineInventory.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        MachineInventory GetCvdMachineInventory(PvdId pvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        MachineInventory GetBiMachineInventory(ImageIdentifier biId);

        /// <summary>
        /// Targets can be given as CVDs, collections or both, in two separate lists; the report
        /// comes back as raw bytes whose format the contract does not describe.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

        /// <summary>
        /// enforce, mCleanup and plain are three positional bools, so a swapped order compiles and
        /// changes the request unnoticed; for base image diffs the plain form is split into its own
        /// operation, PlainProgramFileBiDiff.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds);

        /// <summary>
        /// Compares one base image with a list of base images; PlainProgramFileBiDiff takes the
        /// same arguments.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] ProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds);

        /// <summary>
        /// Returns the ExtendedArchiveInfo items that ValidateRevert and RevertCvd accept as their
        /// archiveInfo argument.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId);

        /// <summary>
        /// Takes the CVD by PvdId plus the archive, domain, systemOnly and allowDecrypted, and
        /// returns a TaskInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        DesktopPolicy GetFactoryPolicyContent();

        /// <summary>
        /// Takes the base image as its int id and returns a plain count.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        int CountBaseImagePvds(int baseImageId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetBiVersionsByName(string name);

        /// <summary>
        /// Moves one CVD between several collections in a single call, with separate lists for
        /// collections left and joined, and returns a bool outcome.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool ChangeCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void CancelPendingLayers(IList<PvdId> pvdIdList);

        /// <summary>
        /// Assignments are keyed by long ids here, in GetAssignments, GetAssignmentsPageOf,
        /// CancelLayerAssignments and the Apply assignment calls.
        /// </summary>
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        [OperationContract]
        QueryPage<AssignmentInfo> NextAssignments(PageProperties properties);

        /// <summary>
        /// Takes the collection as a plain int rather than the CollectionId type used elsewhere.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties properties, int collectionId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<AssignmentInfo> GetAssignmentsPageOf(PageProperties properties, long id);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentInfo> GetAssignments(IList<long> assignmentIds);

        /// <summary>
        /// Checks the same container, CVD, base image, layer changes and domain as
        /// AssignContainerToAnExistingCvd, without its uOnly and allowDecrypted flags.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo);

        /// <summary>
        /// Takes the same container, CVD and domain as ValidateBiLessRebase and returns the same
        /// result type.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);

        /// <summary>
        /// Enabling and pausing are separate flags set by separate calls, each applying one bool to
        /// every listed container.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void PauseBranchReflector(IList<ContainerId> containerIds, bool paused);

        // Set the extra configuration parameters for a branch reflector.
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive);

        /// <summary>
        /// Takes a single server by int id and an int connection count.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetMaxConnections(int serverId, int connections);

        /// <summary>
        /// Adds a volume by name, path and description and returns nothing; ImportVolume below
        /// returns EventId values instead.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AddVolume(string name, string path, string description);

        /// <summary>
        /// Returns EventId values, which GetEvents can resolve to EventInfo, rather than a task.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void ExportVolume(int volumeId);

        /// <summary>
        /// Copies the listed layers to one volume by int id and returns a TaskInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers);

        /// <summary>
        /// Takes an IP string and port for the external tool and returns a TaskInfo; the address
        /// format is not checked by the contract. ExportSystemSettings takes the same shape.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ImportSystemSettings(string importToolIp, int importToolPort);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ExportSystemSettings(string exportToolIp, int exportToolPort);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateVolumeInfo(int id, string name, string path, string description);

        /// <summary>
        /// Takes int volume ids, the same key as UnmountVolumes, ForceUnmountVolumes and
        /// SetVolumeUserState.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void MountVolumes(IList<int> id);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetVolumeUserState(IList<int> volumeIds, VolumeUserState state);

        // @return emty Collection on successful validation
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId);

        /// <summary>
        /// Takes the same int id as ValidateForceRemoveVolume and returns a TaskInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ForceRemoveVolume(int volumeId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UnmountVolumes(IList<int> volumeIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void ForceUnmountVolumes(IList<int> volumeIds);

        /// <summary>
        /// One bool chooses start or stop for every listed server.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void StartStopServer(IList<int> serverId, bool start);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveServers(IList<int> serverIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveGatewayServers(IList<int> gatewayServerIds);

        /// <summary>
        /// Takes a complete GatewayServerNode, the same type RegistGatewayServer and
        /// ConfigureGatewayServer accept.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateGatewayStatus(GatewayServerNode node);

        // Get value of key from Management Config kv DB.
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string GetConfigParam(string key);

        // Get all K-V pairs from Management Config kv DB
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        Dictionary<string, string> GetConfigParams();

        // Get the K-V pairs of a group from Management Config kv DB
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        Dictionary<string, string> GetConfigParamsByGroup(string group);

        /// <summary>
        /// Takes a Dictionary, so a key can appear at most once per call; the outcome comes back as
        /// a list of ValidationProblem rather than a bool.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams);

        // @return domain user is member of Domain Administrators group? Empty collection if no errors.
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ValidationProblem> ValidateDomainCredentials(string user, string password);

        // Returns list of items curently pending/processed by BackendQueue. For debug purposes ONLY!
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<WorkQueueEntityInfo> ListWorkQueueEntities();

        /// <summary>
        /// Returns all AdData in one reply; ListAdGroups narrows to one container.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AdData ListAdData();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AdGroupInfo> ListAdGroups(ContainerId containerId);

        /// <summary>
        /// Returns a list of TaskInfo for the listed int volume ids.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TaskInfo> RemoveVolumes(IList<int> ids);

        /// <summary>
        /// Moves the listed CVDs to one target volume and returns a single TaskInfo.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        TaskInfo MoveCvdVolume(IList<PvdId> pvds, int volumeId);

        /// <summary>
        /// Regular and reference CVDs are archived by separate calls with the same PvdId list and
        /// TaskInfo result.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ArchiveCvd(IList<PvdId> cvdIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ArchiveReferenceCvd(IList<PvdId> cvdIds);

        /// <summary>
        /// Takes the image first and the container second, the reverse of
        /// ValidateCreateReferenceCvdFromBi, plus a PolicyIdentifier.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier);

        /// <summary>
        /// Restarts by ContainerId list; RestartCollection takes CollectionId values instead.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RestartContainers(IList<ContainerId> containerIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RestartCollection(IList<CollectionId> collectionIds);

        /// <summary>
        /// Returns the report as raw bytes in the chosen ReportFormat, bounded by the client
        /// binding's receive quotas.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportData GetReportData(ReportId reportId);

        /// <summary>
        /// Targets can be given as CVDs, collections or both; like the other Generate calls except
        /// GenerateWebCvdIntegrityReport, it returns a ReportId.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateServerStorageReport(string name, IList<int> volumeIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds);

        /// <summary>
        /// Returns a ReportId, while GenerateWebCvdIntegrityReport takes identical arguments and
        /// returns a ScheduleResult.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId);

        /// <summary>
        /// Identifies the template by Guid rather than by a typed id.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ReportId GenerateSystemTemplateReport(string reportName, Guid templateGuid);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        void DeleteReports(IList<ReportId> reportsId);

        /// <summary>
        /// Returns a string for the CVD; FinishCvdFixMode takes the same PvdId with data and
        /// metadata Signature lists, and the contract does not enforce that prepare comes first.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string PrepareForCvdFixMode(PvdId cvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void FinishCvdFixMode(PvdId cvdId, bool leaveSuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures);

        /// <summary>
        /// Layer counterpart of FinishCvdFixMode, keyed by ImageIdentifier and without a
        /// leaveSuspended flag.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Signature> dataSignatures, IList<Signature> metaSignatures);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateCvdComment(PvdId cvdId, string comment);

        /// <summary>
        /// Collects from a list of containers, while CollectServerSysReport takes one int server
        /// id; both take a SysreportCollectionInfo.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo);
        
        /// <summary>
        /// Imports from a path string into one folder and returns a TaskInfo; keepFolderStructure
        /// is required.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        TaskInfo ImportDrivers(string path, FolderId folderId, bool keepFolderStructure);

        /// <summary>
        /// Returns void, so the only way it can report an unacceptable name is a fault; a normal
        /// return means the check passed.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void ValidateFolderName(string name, FolderId parentFolder);

        /// <summary>
        /// Returns the FolderId of the new folder under parentFolder.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        FolderId AddFolder(string name, FolderId parentFolder);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool RemoveFolder(FolderId folderId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RenameFolder(FolderId folderId, string name);

        /// <summary>
        /// Returns all folders in one list, while ListFolders takes a FolderId and
        /// ListProfileFolders a ProfileId.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<FolderInfo> ListAllFolders();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<FolderInfo> ListFolders(FolderId folderId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<FolderInfo> ListProfileFolders(ProfileId profileId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void DeleteDrivers(IList<DriverId> ids);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        QueryPage<ProfileInfo> NextProfiles(PageProperties pageProperties);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ProfileInfo> GetProfiles(IList<ProfileId> profileIds);

        /// <summary>
        /// A profile is created with both a FilterExpression and a folder list; UpdateProfileInfo,
        /// UpdateProfileFolders and UpdateProfileFilter change those parts one at a time.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateProfileInfo(ProfileId profileId, string name, string description);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void RemoveProfiles(IList<ProfileId> profileIds);

        /// <summary>
        /// Removes by name string rather than by ProfileId, unlike RemoveProfiles.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void RemoveProfileByName(string porfileName);

        /// <summary>
        /// Cancel, pause and resume each take a TaskId list and return nothing.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void CancelTasks(IList<TaskId> taskIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void PauseTasks(IList<TaskId> taskIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void ResumeTasks(IList<TaskId> taskIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo MoveServiceFiles(int volumeId);

        /// <summary>
        /// Takes the new volume as a string, while the other volume operations use int ids.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void MoveSis2Data(int serverId, string newVolume);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void CancelLayerAssignments(IList<long> assignmentIds);

        /// <summary>
        /// Returns ContainerDriverInfo for one container by ContainerId.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        ContainerDriverInfo GetContainerProfileInfo(ContainerId containerId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetDriverEnabled(IList<DriverId> driverIds, bool enabled);

        /// <summary>
        /// Regular and reference CVDs have separate setters, SetDriverLibrary and
        /// SetDriverLibraryForReference, with the same PvdId list argument.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetDriverLibrary(IList<PvdId> pvdIds);

        /// <summary>
        /// The collection checks return CollectionsAssignmentValidationResut, while the per-CVD
        /// checks return lists of AssignmentCompatibilityValidationResult.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void SetDriverLibraryForReference(IList<PvdId> pvdIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds);

        /// <summary>
        /// One bool applies to every listed CVD.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed);

        /// <summary>
        /// onlyCompleted is required on each Apply call; ApplyLayerDownloadAssignment alone returns
        /// a list of TaskInfo instead of one.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ApplyMigrationTask(TaskId taskId, bool onlyCompleted);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ApplyProvisionTask(TaskId taskId, bool onlyCompleted);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ApplyLayerDownloadTask(TaskId taskId, bool onlyCompleted);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TaskInfo> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted);

        /// <summary>
        /// UpdateCvdUser takes one CvdUserBinding, the type whose list this call returns.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<CvdUserBinding> ListCvdUsers(PvdId cvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding);

        /// <summary>
        /// Takes the same container, CVD and domain as ValidateBiLessRebase, plus allowDecrypted.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, bool allowDecrypted);

        /// <summary>
        /// Checks by ContainerId and LayerType, while CaptureLayer takes a PvdId, so the check and
        /// the capture receive different key types.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentCompatibilityValidationResult ValidateCaptureLayer(ContainerId containerId, LayerType layerType);

        // returns a session id that controls the import. however
        // the import can be performed in parallel
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        int UsmtStartImport();

        /// <summary>
        /// Returns an int whose type matches the fileId argument of UsmtTransferFileData. Both
        /// calls carry a byte[] chunk with an isLast flag, so a file can be sent in pieces that
        /// each fit the binding's message and array quotas.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast);

        /// <summary>
        /// Adds data to a file opened by UsmtOpenFile in the same session, identified by the two
        /// ints.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast);

        /// <summary>
        /// Finish and cancel both take only the int session id; no operation here is marked as
        /// ending a WCF session, so the import session lives only in that int.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UsmtFinishImport(int sessionId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        void UsmtCancelImport(int sessionId);

        /// <summary>
        /// Returns UsmtInfo for one OSVersion; GetUsmtFolderPath takes the same key and returns a
        /// path string.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        UsmtInfo GetUsmtInfo(OSVersion osVersion);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        string GetUsmtFolderPath(OSVersion osVersion);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo);

        /// <summary>
        /// SetBiLicenseKeys takes changedKeys of the same LicenseKey type returned here, for the
        /// same ImageIdentifier.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier);

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys);

        /// <summary>
        /// Returns string[], the same shape ConfigureBranchReflector takes for its subnets
        /// argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        string[] GetBranchReflectorSubnets(ContainerId containerId);

        /// <summary>
        /// Takes a device ContainerId and returns ContainerInfo entries.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId);

        /// <summary>
        /// Takes one DomainInfo for all containers, like DeviceProvisioning, and returns a list of
        /// AssignmentCompatibilityValidationResult.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<AssignmentCompatibilityValidationResult> ValidateLayerGroupProvisioning(IList<ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);

        /// <summary>
        /// Takes the same device and CVD pair as ForceUploadPendingAssignmentDevice.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId);

        /// <summary>
        /// Returns BaseImageInfo entries for one CVD; GetAppLayersForCvds takes a list, and
        /// GetAllEligibleAppLayers takes nothing.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetAppLayers(PvdId cvdId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetAllEligibleAppLayers();

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds);

        /// <summary>
        /// The start and end DateTime values are serialized with their DateTimeKind, so local, UTC
        /// and unspecified times reach the server differently; callers should send one kind
        /// consistently.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime); 

        /// <summary>
        /// Takes the search text and two int limits and returns a plain list of
        /// UserCvdQuickSearchInfo, the type NextCvds pages.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId);

        /// <summary>
        /// Starts a capture on a device with a policy and an int volume id and returns a TaskInfo;
        /// ValidateStartAppLayerCapture takes only the device.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId);

        /// <summary>
        /// Returns a bool for one reference CVD rather than a validation result.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        bool ValidateCvdCouldBeFinalized(PvdId referenceCvd);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds);

        [OperationContract]
        [FaultContract (typeof(LicenseFault))]
        [FaultContract (typeof(ManagementServerFaultCode))]
        IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds);

        /// <summary>
        /// Declares the interface IQueryPage rather than the concrete QueryPage its siblings
        /// return; the data contract serializer treats an interface return as object, so the
        /// concrete page type must be a known type for the reply to serialize.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        IQueryPage<AlarmInfo> NextAlarms(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        IList<AlarmInfo> GetAlarms(IList<AlarmId> alarmIds);

        /// <summary>
        /// Returns a single AlarmInfo for one CVD; GetAlarmInfo takes an AlarmId instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        AlarmInfo GetCvdAlarm(PvdId pvdId);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        AlarmInfo GetAlarmInfo(AlarmId alarmId);

        /// <summary>
        /// Problematic CVDs follow the list, PageOf and Next pattern of the other CVD listings, all
        /// with ManagementCvdInfo.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId);

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<ManagementCvdInfo> NextProblematicCvds(PageProperties pageProperties);

        /// <summary>
        /// Takes SubnetBandwidthLimitInfo entries; the getter returns
        /// SubnetBandwidthLimitInfoWithUsage, a different type, so a read result is not directly
        /// passed back here.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits();

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract (typeof (ManagementServerFaultCode))]
        bool IsCeipInstalled();

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        CeipInfo GetCeipInfo();

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        bool SetCeip(CeipInfo info);

        /// <summary>
        /// entityId is a nullable long, so a record can be sent without an entity; info is a
        /// Dictionary, so each key appears at most once.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        QueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties);

        /// <summary>
        /// Takes an int report id and ReportType, while GetReportData takes a ReportId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract (typeof (ManagementServerFaultCode))]
        ReportData GetScheduleReportData(int reportId, ReportType type);

        /// <summary>
        /// Declares void, so the reply carries no result value beyond success or a fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (ManagementServerFaultCode))]
        [FaultContract(typeof (LicenseFault))]
        void GetProbHandlerResult(ContainerId deviceId);
        
        /// <summary>
        /// Returns a Stream for a list of long report ids; it streams only when the binding's
        /// transfer mode allows a streamed response.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        Stream DownloadReports(IList<long> reportIds);

        [OperationContract]
        [FaultContract (typeof (LicenseFault))]
        [FaultContract (typeof (ManagementServerFaultCode))]
        StatisticEntityMap GetEntities();

        /// <summary>
        /// pageSize is an int; GetFilteredStatistics adds a DateTime, and both return
        /// StatisticsCollectorWrapper.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof (ManagementServerFaultCode))]
        [FaultContract (typeof (LicenseFault))]
        StatisticsCollectorWrapper GetStatistics(int pageSize);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp);

        /// <summary>
        /// Takes a DateTime, carried with its DateTimeKind like the other time arguments, and
        /// returns a string.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof (ManagementServerFaultCode))]
        [FaultContract (typeof (LicenseFault))]
        string PruneStatistics(DateTime timeStamp);

        /// <summary>
        /// Looks up one user by name string and returns an ActiveDirectoryEntity.
        /// </summary>
        [OperationContract]
        [FaultContract (typeof (LicenseFault))]
        [FaultContract (typeof (ManagementServerFaultCode))]
        ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username);

        [OperationContract]
        [FaultContract(typeof (ManagementServerFaultCode))]
        [FaultContract (typeof (LicenseFault))]
        void DumpQueuesContents();

        /// <summary>
        /// Takes a container and a base image version and returns LicenseKey entries.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion);

        [OperationContract]
        [FaultContract (typeof (ManagementServerFaultCode))]
        [FaultContract (typeof (LicenseFault))]
        IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId);

        /// <summary>
        /// License keys come as plain strings here, while CaptureLayer and SetBiLicenseKeys use
        /// LicenseKey objects.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        TaskInfo ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys);

        /// <summary>
        /// Pages CombinedMgmtNode values; GetAllMongoServerNodes returns its node list unpaged.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        QueryPage<CombinedMgmtNode> NextManagementServerNodes(PageProperties pageProperties);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        IList<MongoServerNodeInfo> GetAllMongoServerNodes();

        [OperationContract]
        [FaultContract (typeof (ManagementServerFaultCode))]
        [FaultContract (typeof (LicenseFault))]
        IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties);

        /// <summary>
        /// Takes and returns LayerGroupInfo lists; GetLayerGroupInfo produces the same list type
        /// from raw bytes, so its result can be passed straight in here.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<LayerGroupInfo> ImportLayerGroups(IList<LayerGroupInfo> groups);

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        IList<LayerGroupInfo> GetLayerGroupInfo(byte[] content);

        /// <summary>
        /// Returns one int for the whole CVD list; the task-based variant below returns
        /// ApplyLayersTaskData instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds);

        [OperationContract]
        [FaultContract(typeof(LicenseFault))]
        [FaultContract(typeof(ManagementServerFaultCode))]
        ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(IList<TaskId> taskIds);

        /// <summary>
        /// Preferences are single string keys and values; SetUserPreferenceParam writes one pair
        /// per call.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        [FaultContract(typeof(LicenseFault))]
        string GetUserPreferenceParam(string key);

        [OperationContract]
        [FaultContract(typeof (LicenseFault))]
        [FaultContract(typeof (ManagementServerFaultCode))]
        void SetUserPreferenceParam(string key, string value);
    }
}
