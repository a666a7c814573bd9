/*
 * Wraps an inner IAdminApi as a service surface that checks a caller's role before each operation
 * and routes each call through an Executor. Each public operation carries a PrincipalPermission
 * role demand, packs its parameters into an object array, and hands the Executor a lambda that
 * calls the same-named method on InternalAdminApi. Most operations go through RunLicensed;
 * GetReportServerInfo, GetBaseImage and GetAllBaseImages go through RunNonLicensed. The
 * parameterless constructor takes the inner implementation from the static PublishedAdminApi, so
 * that property must be assigned before any instance is built, and it logs the client address plus
 * channel and context lifecycle events. The host, authenticator, permissions store, wrapper and
 * event handler fields are static and shared by every instance in the process.
 */
#region

using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;
using Ralsalia.Management.Common;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

using File = System.IO.File;

#endregion

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public partial class LicensedAdminApi : IAdminApi
    {
        /// <summary>
        /// Static and typed only as object, so a single value is shared by all instances in the
        /// process.
        /// </summary>
        static object CurrentPublisher;

        /// <summary>
        /// Read by the parameterless constructor when each instance is created, so it must already
        /// hold an implementation by then; if it is still null, InternalAdminApi is null and a
        /// forwarded lambda throws NullReferenceException once it runs.
        /// </summary>
        static IAdminApi PublishedAdminApi { get; set; }

        /// <summary>
        /// Per instance, unlike the statics; the parameterless constructor gives each new instance
        /// its own fresh Executor, and every public operation below goes through it.
        /// </summary>
        Executor Executor { get; set; }

        /// <summary>
        /// These statics live for the whole process and are shared by every instance, whereas
        /// Executor and InternalAdminApi belong to a single instance.
        /// </summary>
        static ServiceHost WcfHost;
        static IAuthenticator Authenticator;
        static IPermissionsStore PermissionsStore;
        static IAdWrapper AdWrapper;

        /// <summary>
        /// Dereferences OperationContext.Current without a null check, so this constructor can only
        /// run inside a WCF operation. The chained constructor runs first, so InternalAdminApi and
        /// Executor are already assigned before any logging below happens.
        /// </summary>
        public LicensedAdminApi()
            : this(PublishedAdminApi, new Executor())
        {
            var context = OperationContext.Current;
            var messageProperties = context.IncomingMessageProperties;
            var endpointProperty = messageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            // The as-cast yields null when the remote endpoint property is missing or of another
            // type, and the log then shows (N/A); otherwise Address is the client's remote address
            // string.
            var ip = endpointProperty == null ? "(N/A)" : endpointProperty.Address;

            logger.DebugFormat("Initialized LicensedAdminApi for {0}.", ip);
            // Each lambda captures ip, so later closing, fault and context-closing events still
            // name the client this instance was created for; every new instance subscribes its own
            // set of three handlers.
            OperationContext.Current.Channel.Closing += (sender, e) => logger.DebugFormat("closing channel for: {0}", ip);
            OperationContext.Current.Channel.Faulted += (sender, e) => logger.DebugFormat("faulted channel for: {0}", ip);
            OperationContext.Current.InstanceContext.Closing += (sender, e) => logger.DebugFormat("closing context for: {0}", ip);
        }

        /// <summary>
        /// Stores both dependencies as given, with no null checks; a null executor fails at the
        /// first operation call, and a null adminApi fails when the Executor invokes a forwarded
        /// lambda.
        /// </summary>
        public LicensedAdminApi(IAdminApi adminApi, Executor executor)
        {
            InternalAdminApi = adminApi;
            Executor = executor;
        }

        #region Security

        /// <summary>
        /// Static like the other security-related fields, so one handler value is shared across all
        /// instances.
        /// </summary>
        static EventHandler firstEventHandler;

        static EventHandler secondEventHandler;


        #endregion

        #region Override Methods

        #region Common

        /// <summary>
        /// The wrapped implementation that does the actual work; every public operation in this
        /// class forwards to the method of the same name on it and adds no logic of its own beyond
        /// the role demand and Executor routing.
        /// </summary>
        IAdminApi InternalAdminApi { get; set; }

        /// <summary>
        /// A SecurityAction.Demand PrincipalPermission checks the current thread principal before
        /// the method body runs and throws SecurityException if it is not in the named role, so an
        /// unauthorised caller never reaches the Executor or InternalAdminApi.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ViewDashboard")]
        public string ManagementHighAvailabilityWarningMessage()
        {
            // Operations without parameters still pass an empty array rather than null.
            var arguments = new object[]{};
            // The inner call is wrapped in a lambda, so it runs only if and when the Executor
            // invokes it; the argument array is passed alongside, separately from the variables
            // the lambda captures.
            return Executor.RunLicensed(() => InternalAdminApi.ManagementHighAvailabilityWarningMessage(), arguments);
        }
        #endregion

        #region Report

        /// <summary>
        /// Reading parameters and listing reports need only ListReports, while creating, deleting,
        /// updating, generating and validating need AdministerReports; for example, a principal
        /// holding only ListReports can call ReportingListReports but gets a SecurityException from
        /// ReportingCreateReport.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public ReportingParameter[] ReportingGetReportParameters(string path)
        {
            var arguments = new object[] { path };
            return Executor.RunLicensed(() => InternalAdminApi.ReportingGetReportParameters(path), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition)
        {
            var arguments = new object[] { report, description, definition };
            return Executor.RunLicensed(() => InternalAdminApi.ReportingCreateReport(report, description, definition), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public void ReportingDeleteItems(IList<string> reports)
        {
            var arguments = new object[] { reports };
            // Void operations use the lambda only for its side effect, and no result is returned
            // to the caller.
            Executor.RunLicensed(() => InternalAdminApi.ReportingDeleteItems(reports), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition)
        {
            var arguments = new object[] { report, name, description, definition };
            return Executor.RunLicensed(() => InternalAdminApi.ReportingUpdateReport(report, name, description, definition), arguments);
        }

        /// <summary>
        /// The Stream comes back from the inner call through the Executor unchanged; this wrapper
        /// neither reads nor disposes it, so that falls to whoever receives it.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public Stream ReportingGenerateReport(string reportPath, string sessionId, string format, string devInfo)
        {
            var arguments = new object[] { reportPath, sessionId, format, devInfo };
            return Executor.RunLicensed(() => InternalAdminApi.ReportingGenerateReport(reportPath, sessionId, format, devInfo), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public string ReportingValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format)
        {
            var arguments = new object[] { reportPath, parameters, format };
            return Executor.RunLicensed(() => InternalAdminApi.ReportingValidateReportGeneration(reportPath, parameters, format), arguments);
        }


        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public ReportingCatalogItem[] ReportingListReports(string name, bool[] typeFileters)
        {
            var arguments = new object[] { name, typeFileters };
            // typeFileters goes into both the argument array and the inner call unchanged, with no
            // length or null check here.
            return Executor.RunLicensed(() => InternalAdminApi.ReportingListReports(name, typeFileters), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public ReportingCatalogItem[] ReportingListReportsByName(string searchString)
        {
            var arguments = new object[] { searchString };
            return Executor.RunLicensed(() => InternalAdminApi.ReportingListReportsByName(searchString), arguments);
        }

        /// <summary>
        /// Whatever list of problems the inner call produces is returned as-is; the wrapper does no
        /// validation of serverInfo itself.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo)
        {
            var arguments = new object[] { serverInfo };
            return Executor.RunLicensed(() => InternalAdminApi.ValidateReportServer(serverInfo), arguments);
        }

        /// <summary>
        /// Reading email settings demands AdministerReports rather than ListReports, so the same
        /// role guards both reading and writing them.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public EmailSettingInfo GetEmailSettingInfo()
        {
            var arguments = new object[] { };
            return Executor.RunLicensed(() => InternalAdminApi.GetEmailSettingInfo(), arguments);
        }


        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public void SetEmailSettingInfo(EmailSettingInfo info)
        {
            var arguments = new object[] { info };
            Executor.RunLicensed(() => InternalAdminApi.SetEmailSettingInfo(info), arguments);
        }

        /// <summary>
        /// Unlike its setter and every other report operation, this getter goes through
        /// RunNonLicensed; how the two paths differ is decided inside Executor.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportServerInfo GetReportServerInfo()
        {
            var arguments = new object[] {};
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReportServerInfo(), arguments);
        }


        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public void SetReportServerInfo(ReportServerInfo info)
        {
            var arguments = new object[] { info };
            Executor.RunLicensed(() => InternalAdminApi.SetReportServerInfo(info), arguments);
        }


        #endregion Report

        #region BBI

        /// <summary>
        /// Base image writes (update and remove) demand AdministerBaseImages, while the two reads
        /// below need only ListBaseImages.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description)
        {
            var arguments = new object[] { imageIdentifier, name, description };
            Executor.RunLicensed(() => InternalAdminApi.UpdateBaseImageInfo(imageIdentifier, name, description), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers)
        {
            var arguments = new object[] { biIdentifiers };
            Executor.RunLicensed(() => InternalAdminApi.RemoveBaseImageVersion(biIdentifiers), arguments);
        }

        /// <summary>
        /// One of the three operations in this class routed through RunNonLicensed, together with
        /// GetAllBaseImages and GetReportServerInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public BaseImageInfo GetBaseImage(ImageIdentifier biIdentifier)
        {
            var arguments = new object[] { biIdentifier };

            return Executor.RunNonLicensed(() => InternalAdminApi.GetBaseImage(biIdentifier), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageInfo> GetAllBaseImages()
        {
            // No argument array is passed here, so this resolves to an Executor overload that
            // takes only the delegate.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAllBaseImages());
        }

        #endregion

        #region Tasks

        /// <summary>
        /// The bool from the inner call is returned unchanged; its meaning is defined by
        /// InternalAdminApi, not by this wrapper.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerTasks")]
        public bool RemoveTask(TaskId taskId)
        {
            var arguments = new object[] { taskId };
            return Executor.RunLicensed(() => InternalAdminApi.RemoveTask(taskId), arguments);
        }

        #endregion

        #region Cvd_Api

        /// <summary>
        /// uOnly and allowDecrypted are forwarded untouched, in the same order as the parameters,
        /// both in the array and in the inner call.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers,IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            var arguments = new object[] { containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted };
            return Executor.RunLicensed(() => InternalAdminApi.AssignContainerToAnExistingCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted), arguments);
        }

        /// <summary>
        /// Reference variants demand AdministerReferenceCvds instead of AdministerCvds, so
        /// permission for reference and ordinary targets can be granted to different principals.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            var arguments = new object[] { containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted };
            return Executor.RunLicensed(() => InternalAdminApi.AssignContainerToAnExistingReferenceCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted), arguments);
        }

        /// <summary>
        /// Returns the pairs produced by the inner call; volumeId is forwarded as given with no
        /// range check in this wrapper.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<CvdDevicePair> AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId)
        {
            var arguments = new object[] { containerIds, policyIdentifier, biIdentifier, layerIdentifiers, volumeId };
            return Executor.RunLicensed(() => InternalAdminApi.AssignContainerToNewCvd(containerIds, policyIdentifier, biIdentifier, layerIdentifiers, volumeId), arguments);
        }

        /// <summary>
        /// Same parameters as AssignContainerToNewCvd but returns nothing and demands the reference
        /// role.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId)
        {
            var arguments = new object[] { containerIds, policyIdentifier, biIdentifier, layers, volumeId };
            Executor.RunLicensed(() => InternalAdminApi.AssignContainerToNewReferenceCvd(containerIds, policyIdentifier, biIdentifier, layers, volumeId), arguments);
        }

        /// <summary>
        /// Rejecting and removing containers demand AdministerDevices, a different role from the
        /// assignment operations around them.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDevices")]
        public void RejectContainers(IList<ContainerId> containersIds)
        {
            var arguments = new object[] { containersIds };
            Executor.RunLicensed(() => InternalAdminApi.RejectContainers(containersIds), arguments);
        }

        /// <summary>
        /// Demands SupportCvds, whereas the reference counterpart ConfirmReferenceRestore below
        /// demands AdministerReferenceCvds.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportCvds")]
        public void ConfirmRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted)
        {
            var arguments = new object[] { containerId, systemOnly, allowDecrypted };
            Executor.RunLicensed(() => InternalAdminApi.ConfirmRestore(containerId, systemOnly, allowDecrypted), arguments);
        }

        /// <summary>
        /// ForceUpload and ForceUploadReference differ only in the demanded role and the inner
        /// method they forward to.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public ContainerInfo ForceUpload(ContainerId containerId)
        {
            var arguments = new object[] { containerId };
            return Executor.RunLicensed(() => InternalAdminApi.ForceUpload(containerId), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public ContainerInfo ForceUploadReference(ContainerId containerId)
        {
            var arguments = new object[] { containerId };
            return Executor.RunLicensed(() => InternalAdminApi.ForceUploadReference(containerId), arguments);
        }

        #region Reference
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public void ConfirmReferenceRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted)
        {
            var arguments = new object[] { containerId, systemOnly, allowDecrypted };
            Executor.RunLicensed(() => InternalAdminApi.ConfirmReferenceRestore(containerId, systemOnly, allowDecrypted), arguments);
        }
        #endregion

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerDevices")]
        public void RemoveContainers(IList<ContainerId> containersIds)
        {
            var arguments = new object[] { containersIds };
            Executor.RunLicensed(() => InternalAdminApi.RemoveContainers(containersIds), arguments);
        }

        /// <summary>
        /// downloadOnly defaults to false when a C# caller omits it; it is forwarded to the inner
        /// call, while the argument array holds only ids, blocked and biIdentifier.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false)
        {
            var arguments = new object[] { ids, blocked, biIdentifier };
            return Executor.RunLicensed(() => InternalAdminApi.AssignBi(ids, blocked, biIdentifier, downloadOnly), arguments);
        }

        /// <summary>
        /// As with AssignBi, downloadOnly defaults to false and reaches the inner call, while the
        /// argument array holds the two id lists and the two layer lists.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly = false)
        {
            var arguments = new object[] { ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers };
            return Executor.RunLicensed(() => InternalAdminApi.UpdateAppLayers(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly), arguments);
        }

        /// <summary>
        /// The reference version takes no downloadOnly parameter at all, so the inner call receives
        /// exactly the three values in the array.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier)
        {
            var arguments = new object[] { ids, blocked, biIdentifier };
            return Executor.RunLicensed(() => InternalAdminApi.AssignBiToReference(ids, blocked, biIdentifier), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers)
        {
            var arguments = new object[] { ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers };
            return Executor.RunLicensed(() => InternalAdminApi.UpdateAppLayersToReference(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers), arguments);
        }

        /// <summary>
        /// upgradeToThisAppLayer is a single identifier, unlike the added and removed layer lists
        /// taken by UpdateAppLayers.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo UpgradeToThisAppLayers(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer)
        {
            var arguments = new object[] { ids, blocked, upgradeToThisAppLayer };
            return Executor.RunLicensed(() => InternalAdminApi.UpgradeToThisAppLayers(ids, blocked, upgradeToThisAppLayer), arguments);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public TaskInfo UpgradeToThisAppLayersReferenceCvds(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer)
        {
            var arguments = new object[] { ids, blocked, upgradeToThisAppLayer };
            return Executor.RunLicensed(() => InternalAdminApi.UpgradeToThisAppLayersReferenceCvds(ids, blocked, upgradeToThisAppLayer), arguments);
        }

        /// <summary>
        /// Here downloadOnly has no default, so every caller must supply it, and it is included in
        /// the argument array.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly)
        {
            var arguments = new object[] { migrationPairs, blocked, biIdentifier, appLayerIdentifiers, downloadOnly };
            return Executor.RunLicensed(() => InternalAdminApi.Migrate(migrationPairs, blocked, biIdentifier, appLayerIdentifiers, downloadOnly), arguments);
        }

        /// <summary>
        /// Works on ContainerId lists rather than PvdId lists yet still demands AdministerCvds;
        /// downloadOnly defaults to false and goes to the inner call, while the array stops at
        /// volumeId.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            var arguments = new object[] { ids, blocked, biIdentifier, policyIdentifier, domainInfo, volumeId };
            return Executor.RunLicensed(() => InternalAdminApi.DeviceProvisioning(ids, blocked, biIdentifier, policyIdentifier, domainInfo, volumeId, downloadOnly), arguments);
        }
        #endregion

        #endregion
    }
}
