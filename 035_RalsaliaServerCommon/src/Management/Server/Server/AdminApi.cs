using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using NHibernate;
using Ralsalia.Management.ReportCommon;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// The web services to be used by the admin console.
    /// </summary>
    public class AdminApi : IAdminApi, IDisposable
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AdminApi));
        /// <summary>
        /// This one lock object guards both Initialize and Shutdown, so the two never interleave.
        /// </summary>
        private static readonly Object padlock = new Object();
        #region Session Implementation

        /// <summary>
        /// These fields are static, so every AdminApi instance (one per web service session) shares
        /// the same storage, audit generator and logic. They exist only between Initialize and
        /// Shutdown.
        /// </summary>
        private static IStorage serverStorage;
        private static IDatabaseEnvironment databaseEnvironment;
        private static IAuditEventGenerator auditEventGenerator;
        private static IAdminApiLogic logic;
        #endregion

        #region Initialize/Shutdown

        /// <summary>
        /// Configures the server.
        /// </summary>
        public static void Initialize()
        {
            // The lock makes the four assignments a unit with respect to Shutdown. The instance
            // methods read these fields without the lock, so Initialize must finish before the
            // first web call.
            lock (padlock)
            {
                // The storage comes from the environment created on this line, so the environment
                // must be created first.
                databaseEnvironment = ManagementEnvironment.CreateServerEnvironment();
                serverStorage = databaseEnvironment.Storage;
                auditEventGenerator = ManagementEnvironment.CreateAuditEventGenerator();
                logic = ManagementEnvironment.GetAdminApiLogic();
            }
        }

        /// <summary>
        /// Shutdown the server.
        /// </summary>
        public static void Shutdown(Object publisher)
        {
            // Shutdown must follow a successful Initialize. A second call without one reaches
            // logic.Shutdown while logic is null and throws NullReferenceException inside the
            // lock.
            lock (padlock)
            {
                serverStorage = null;
                auditEventGenerator = null;
                // logic is shut down before its reference is dropped, so the publisher is handed
                // over while logic is still reachable. databaseEnvironment is not cleared here and
                // keeps its last value.
                logic.Shutdown(publisher);
                logic = null;
            }
        }

        #endregion

        #region Session Management

        /// <summary>
        /// Disposes this object.
        /// </summary>        
        public void Dispose()
        {
            // Disposing a session only writes a log line. The static storage, audit generator and
            // logic stay in place for other sessions.
            logger.InfoFormat("Web service session was terminated.");
        }

        #endregion

        #region Audit Events Utilities

        /// <summary>
        /// Converts list of items to a string containing all toString
        /// @params T item [can be null ]
        /// </summary>
        public static string ToStringForArr<T>(IEnumerable<T> t)
        {
            // A null sequence gives the literal "null". Elements are joined with ", " and each one
            // passes through ToString<T>, so an int list {3, 0, 7} gives "3, null/0, 7".
            if (t == null)
                return ("null");
            else
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The flag puts the separator before every element except the first, so the result
                // never has a leading or trailing ", ".
                bool comma = false;
                foreach (T arrayElement in t)
                {
                    if (comma)
                        sb.Append(", ");
                    else
                        comma = true;
                    // Elements go through the same default(T) rule as single values, so a default
                    // element prints as "null/0", not as an empty entry.
                    sb.Append(ToString(arrayElement));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Converts members to strings and aggregate them into a comma-separted list.
        /// - Sometimes T we get is not null and not empty, but also non of its members are not null
        ///   and if we take just .ToString()  e.g. "Pvdid" we get an empty string
        ///   for which we call this method
        /// -Or,it equals to  default(T)[0(zero) for int ,null for string ]
        /// in this case we have to return "null/0" because otherwise we would have data=null,
        /// which is not stored in our db (handled as NOT NULL in DB) which causes SQL exception. 
        /// </summary>
        private static string ToString<T>(T t)
        {
            // A value equal to default(T) is written as "null/0", never as a null reference,
            // because these strings end up in a column declared NOT NULL. For example, ToString(0)
            // and ToString(false) give "null/0", ToString(5) gives "5", and a null reference of
            // any class type gives "null/0". Any other value goes through its own ToString().
            if (!object.Equals(default(T), t))
                return t.ToString();
            return ("null/0");

        }
        #endregion
        
        public string ManagementHighAvailabilityWarningMessage()
        {
            return logic.ManagementHighAvailabilityWarningMessage();
        }

        #region Reporting methods
        /// <summary>
        /// Gets report parameters of external report
        /// </summary>
        /// <param name="path">The report path</param>     
        public ReportingParameter[] ReportingGetReportParameters(string path)
        {
            return logic.ReportingGetReportParameters(path);
        }

        /// <summary>
        /// Creates a new report on the report server.
        /// </summary>
        /// <param name="report">The name of the new report</param>
        /// <param name="description">The description of the new report ( in empty retuns a blank string)</param>
        /// <param name="definition">The RDL file content</param>
        /// <returns>The CatalogItem created on the report server</returns>
        public ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition)
        {
            // Audit-first order: the record is written before logic runs, so a failed call still
            // leaves an audit entry with no result. The same order is used by every method here
            // that audits before calling logic.
            auditEventGenerator.AuditImportReport(report);
            return logic.ReportingCreateReport(report, description, definition);
        }

        /// <summary>
        /// Deletes reports from the report server
        /// </summary>
        /// <param name="reports">The reports names</param>
        public void ReportingDeleteItems(IList<string> reports)
        {
            // The list passed to the audit is the same object later passed to logic. If the audit
            // changed it, logic would see the change.
            auditEventGenerator.AutditDeleteReports(reports);
            logic.ReportingDeleteItems(reports);
        }

        /// <summary>
        /// Updates a report on the report server.
        /// </summary>
        /// <param name="report">The name of the report</param>
        /// <param name="name">The new name of the report</param>
        /// <param name="description">The new description of the report</param>
        /// <param name="definition">The RDL file content</param>
        /// <returns>The CatalogItem updated on the report server</returns>
        public ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition)
        {
            auditEventGenerator.AuditUpdateReport(report);
            return logic.ReportingUpdateReport(report, name, description, definition);
        }

        /// <summary>
        /// Gets reporting url
        /// </summary>
        /// <param name="reportPath">path to the report</param>
        /// <param name="sessionId">sesison id </param>
        /// <param name="format">report format</param>
        /// <param name="devInfo">additional customization</param>
        /// <returns>The URL for generating sis report</returns>
        public System.IO.Stream ReportingGenerateReport(string reportPath, string sessionId, string format, string devInfo)
        {
            auditEventGenerator.AuditReportGeneration(reportPath);
            return logic.ReportingGenerateReport(reportPath, sessionId, format, devInfo);
        }
        /// <summary>
        /// Validate externa report parameters
        /// </summary>
        /// <param name="reportPath"></param>
        /// <param name="parameters"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public string ReportingValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format)
        {
            return logic.ReportingValidateReportGeneration(reportPath, parameters, format);
        }

        /// <summary>
        /// Gets Catalog Items List by Catalog Type
        /// </summary>
        /// <param name="name">The name of the catalog item (or any folder if ContainsItemsInSubFolders is true) to list its childs. 
        /// If a file type is specified (.jpg, .pdf etc.) only reports dependant on that file type will be retrieved.</param>        
        /// <param name="typeFileters">Filters catlog items by its type (Images, Report, ExcelSheets etc...)</param>
        /// <returns>The CatalogItems List</returns>
        public ReportingCatalogItem[] ReportingListReports(string name, bool[] typeFileters)
        {
            return logic.ReportingListReports(name,  typeFileters);
        }

        public ReportingCatalogItem[] ReportingListReportsByName(string searchString)
        {
            return logic.ReportingListReportsByName(searchString);
        }

        /// <summary>
        /// Validates report server credentials and URI.
        /// </summary>
        /// <param name="serverInfo"></param>
        public IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo)
        {
            return logic.ValidateReportServer(serverInfo);
        }
        #endregion

        #region Email Settings

        /// <summary>
        /// Gets Email configuration information.
        /// </summary>
        /// <returns>EmailSettingInfo object</returns>
        public EmailSettingInfo GetEmailSettingInfo()
        {
            return logic.GetEmailSettingInfo();
        }

        /// <summary>
        /// Sets Email configuration settings.
        /// </summary>
        /// <param name="info">Email seting info</param>        
        public void SetEmailSettingInfo(EmailSettingInfo info)
        {
            auditEventGenerator.AuditSetEmailSettingInfo(info);
            logic.SetEmailSettingInfo(info);
        }

        #endregion

        #region Report Server Management

        /// <summary>
        /// Gets report server runtime configuration information
        /// </summary>
        /// <returns>ReportServerInfo object</returns>
        public ReportServerInfo GetReportServerInfo()
        {
            return logic.GetReportServerInfo();
        }

        /// <summary>
        /// Sets report server runtime configuration.
        /// </summary>
        /// <param name="info">Report server runtime configuration info</param>        
        public void SetReportServerInfo(ReportServerInfo info)
        {
            auditEventGenerator.AuditSetReportServerInfo(info);
            logic.SetReportServerInfo(info);
        }

        #endregion

        #region Base Image Management

        /// <summary>
        /// Updates the given base image with a new name.
        /// </summary>
        /// <param name="imageIdentifier"> the base image identifier :ID + version</param>
        /// <param name="name">the new name of the base image </param>
        /// <param name="description">
        /// the new description of the base image (if null - then no update requested for
        /// the description)
        /// </param>
        public void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name,
                                        string description)
        {
            try
            {
                // Only the identifier and the new name are audited. The description is not part of
                // the record, although it is attached to the exception on failure.
                auditEventGenerator.AuditUpdateBaseImageInfo(imageIdentifier, name);
                logic.UpdateBaseImageInfo(imageIdentifier, name, description);
            }
            catch (Exception e)
            {
                // Exception.Data on .NET Framework accepts only serializable values, so each
                // argument is stored as a string. The bare throw; below rethrows with the original
                // stack trace, and the added entries travel with it to whoever logs it.
                e.Data["imageIdentifier"] = ToString(imageIdentifier);
                e.Data["name"] = ToString(name);
                // A null description gives "null/0". The description comment says null means no
                // description update is requested.
                e.Data["description"] = ToString(description);
                throw;
            }
        }

        /// <summary>
        /// Removes the base image with specific identifier.
        /// </summary>
        /// <param name="biIdentifiers">the base images identifiers</param>
        public void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers)
        {
            auditEventGenerator.AuditRemoveBaseImageVersion(biIdentifiers);
            logic.RemoveBaseImageVersion(biIdentifiers);
        }

        /// <summary>
        /// Gets a single base image info by its id.
        /// </summary>
        /// <param name="biIdentifier">base image identifier</param>
        /// <returns>The base image info</returns>
        public BaseImageInfo GetBaseImage(ImageIdentifier biIdentifier)
        {
            try
            {
                // The Data entry is added whether the lookup itself fails or the conversion to
                // BaseImageInfo fails, including a NullReferenceException if logic returned null.
                BaseImage bi = logic.GetBaseImage(biIdentifier);
                return bi.ToBaseImageInfo();
            }
            catch (Exception e)
            {
                e.Data["biIdentifier"] = ToString(biIdentifier);
                throw;
            }
        }

        /// <summary>
        /// Gets a page of base images.
        /// </summary>
        /// <returns>The base images</returns>
        public IList<BaseImageInfo> GetAllBaseImages()
        {
            try
            {
                IList<BaseImage> bi = logic.GetAllBaseImages();
                // The method group Translate.ToBaseImageInfo converts each entity one by one;
                // ToList forces that conversion inside the try block.
                return bi.Select(Ralsalia.Server.Common.Management.Server.Server.Modules.Translate.ToBaseImageInfo).ToList();
            }
            catch (Exception e)
            {
                // This method has no identifier to record. The fixed marker "AllBis" (passed
                // through ToString unchanged) tags the failure as coming from the list-everything
                // call.
                e.Data["biIdentifier"] = ToString("AllBis");
                throw;
            }
        }

        #endregion

        #region Task Management

        /// <summary>
        /// Removes task with specific identifier.
        /// </summary>
        /// <param name="taskId">task identifier</param>
        /// <returns>Whether the remove succeeded</returns>
        public bool RemoveTask(TaskId taskId)
        {
            // The audit is written before logic reports whether the removal succeeded, so it does
            // not record the bool result.
            auditEventGenerator.AuditRemoveTask(taskId);
            return logic.RemoveTask(taskId);
        }

        #endregion

        /// <summary>
        /// Creates a new container, assigns it to an existing cvd, requires a new container.
        /// </summary>
        /// <param name="containerId">The container identifier to use for the newly created container.</param>
        /// <param name="cvdId">The cvd to connect the new container to.</param>
        /// <param name="biIdentifier">The cvd's base image identifier.</param>
        /// <param name="addedLayers">The layers to be added to the cvd upon creation.</param>
        /// <param name="removedLayers">The layers to be removed from the cvd upon creation.</param>        
        /// <param name="domainInfo">The domain information for targeted containerId, or null if such information should not be set.</param>
        /// <param name="uOnly">Migrate only user data</param>
        /// <param name="allowDecrypted"> </param>
        /// <returns>The created task identifier.</returns>
        public TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            TaskInfo ret = null;
            try
            {
                // The audit sits in finally, so it runs whether or not logic succeeds. On success
                // ret holds the new task. If logic or ToTaskInfo throws, ret is still null, and
                // the record is written with a null result before the exception continues upward.
                ret = logic.AssignContainerToAnExistingCvd(containerId,cvdId, biIdentifier, addedLayers, removedLayers,false, domainInfo,uOnly).ToTaskInfo();
                return ret;
            }
            finally
            {
                // If this audit call itself throws while an exception from logic is already in
                // flight, the audit exception replaces the original one. That is how C# handles
                // finally.
                auditEventGenerator.AuditAssignContainerToAnExistingCvd(containerId, cvdId,
                    biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted, ret);
            }
        }
         /// <summary>
        /// Creates a new container, assigns it to an existing cvd, requires a new container.
        /// </summary>
        /// <param name="containerId">The container identifier to use for the newly created container.</param>
        /// <param name="cvdId">The cvd to connect the new container to.</param>
        /// <param name="biIdentifier">The cvd's base image identifier.</param>
        /// <param name="addedLayers">The layers to be added to the cvd upon creation.</param>
        /// <param name="removedLayers">The layers to be removed from the cvd upon creation.</param>        
        /// <param name="domainInfo">The domain information for targeted containerId, or null if such information should not be set.</param>
        /// <param name="uOnly">Migrate only user data</param>
        /// <param name="allowDecrypted"> Allow decrypted</param>
         /// <returns>The task identifier </returns>
        public TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId cvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            TaskInfo ret = null;
            try
            {
                // This is the only line that differs from AssignContainerToAnExistingCvd: the flag
                // passed after removedLayers is true here and false there. allowDecrypted is never
                // passed to logic; it reaches only the audit record.
                ret = logic.AssignContainerToAnExistingCvd(containerId, cvdId, biIdentifier, addedLayers, removedLayers, true, domainInfo, uOnly).ToTaskInfo();
                return ret;
            }
            finally
            {
                auditEventGenerator.AuditAssignContainerToAnExistingCvd(containerId, cvdId,
                    biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted, ret);
            }
        }

        /// <summary>
        /// Assigns containers to a newly created cvd.
        /// </summary>
        /// <param name="containerIds">The container identifiers.</param>
        /// <param name="policyIdentifier">The policy identifier for the newly created cvds.</param>
        /// <param name="biIdentifier">The cvds' base image identifier.</param>
        /// <param name="layerIdentifiers">The layers of the cvd.</param>
        /// <param name="volumeId">in which to create the cvd</param>
        /// <returns>The created cvd and created device id.</returns>
        public IList<CvdDevicePair> AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId)
        {
            IList<CvdDevicePair> ret = null;
            try
            {
                // The sixth argument (false here, true in the reference form) is the only
                // difference between this call and the one in AssignContainerToNewReferenceCvd.
                ret = logic.AssignContainerToNewCvd(containerIds, policyIdentifier, biIdentifier, layerIdentifiers, volumeId, false);
            }
            finally
            {
                // On failure ret is null, so the audit records the containers, policy, image and
                // layers that were asked for, with no created cvd/device pairs.
                auditEventGenerator.AuditAssignContainers(AuditEventCodes.ASSIGN_DEVICE, ret, containerIds, policyIdentifier, biIdentifier, layerIdentifiers, null);
            }
            return ret;
        }

        /// <summary>
        /// Assigns containers to a newly created cvd.
        /// </summary>
        /// <param name="containerIds">The container identifiers.</param>
        /// <param name="policyIdentifier">The policy identifier for the newly created cvds.</param>
        /// <param name="biIdentifier">The cvds' base image identifier.</param>
        /// <param name="layers">The layers of the cvd.</param>
        /// <param name="volumeId">in which to create the cvd</param>
        public void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId)
        {
            IList<CvdDevicePair> ret = null;
            try
            {
                ret = logic.AssignContainerToNewCvd(containerIds, policyIdentifier, biIdentifier, layers, volumeId, true); // reference is true
            }
            finally
            {
                // Reference and non-reference assignments are audited under the same
                // ASSIGN_DEVICE code; the audit arguments carry nothing that tells them
                // apart.
                auditEventGenerator.AuditAssignContainers(AuditEventCodes.ASSIGN_DEVICE, ret, containerIds, policyIdentifier, biIdentifier, layers, null);                
            }
        }

        /// <summary>
        /// Rejects multiple containers.
        /// </summary>
        /// <param name="containersIds">The container identifiers to be rejected.</param>
        public void RejectContainers(IList<ContainerId> containersIds)
        {
            auditEventGenerator.AuditRejectContainers(containersIds);
            logic.RejectContainers(containersIds);
        }

        /// <summary>
        /// Forces container to immediate upload.
        /// </summary>
        /// <param name="containerId">The containers id to be uploaded.</param>
        /// <returns>The container info</returns>
        public ContainerInfo ForceUpload(ContainerId containerId)
        {
            auditEventGenerator.AuditForceUpload(containerId);
            // The audit runs outside the update transaction. It is written even if the transaction
            // later rolls back.
            return serverStorage.RunUpdate(session => logic.ForceUpload(containerId, false).ToContainerInfo());
        }

        /// <summary>
        /// Forces container to immediate upload.
        /// </summary>
        /// <param name="containerId">The containers id to be uploaded.</param>
        /// <returns>The container info</returns>
        public ContainerInfo ForceUploadReference(ContainerId containerId)
        {
            auditEventGenerator.AuditForceUpload(containerId);
            // The trailing true is the only difference from ForceUpload. Both share the same audit
            // call.
            return serverStorage.RunUpdate(session => logic.ForceUpload(containerId, true).ToContainerInfo());
        }

        #region Restore

        /// <summary>
        /// Confirms that the container is restored.
        /// </summary>
        /// <param name="containerId">The container identifier.</param>
        /// <param name="allowDecrypted"> </param>
        /// <param name="systemOnly">restore the system files only</param>
        public void ConfirmReferenceRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted)
        {
            auditEventGenerator.AuditConfirmRestore(containerId, systemOnly, allowDecrypted);
            // The third argument is true here and false in ConfirmRestore. allowDecrypted reaches
            // only the audit record in both methods.
            logic.ConfirmRestore(containerId, systemOnly, true);
        }

        /// <summary>
        /// Confirms that the container is restored.
        /// </summary>
        /// <param name="containerId">The container identifier.</param>
        /// <param name="allowDecrypted"> Allow decrypted</param>
        /// <param name="systemOnly">restore the system files only</param>
        public void ConfirmRestore(ContainerId containerId, bool systemOnly,  bool allowDecrypted)
        {
            auditEventGenerator.AuditConfirmRestore(containerId, systemOnly, allowDecrypted);
            logic.ConfirmRestore(containerId, systemOnly, false);
        }

        #endregion // Restore

        #region Remove Devices

        /// <summary>
        /// Removes multiple containers.
        /// </summary>
        /// <param name="containersIds">The container identifiers to be removed.</param>
        public void RemoveContainers(IList<ContainerId> containersIds)
        {
            auditEventGenerator.AuditRemoveContainers(containersIds);
            logic.RemoveContainers(containersIds);
        }

        #endregion // Remove Devices

        #region Assigment functions and validations
        /// <summary>
        /// Assigns a new version of the OS to the computers listed in the IList, and updates their cvds.
        /// </summary>
        /// <param name="ids">ids of computers to be updated</param>
        /// <param name="blocked">ids of computers in edit state</param>
        /// <param name="biIdentifier"> BI id and version with which the assignment will be performed</param>
        /// <param name="downloadOnly"> true if selection of download only profile;  false if default value or selection of Update as per policies profile</param>
        /// <returns></returns>
        public TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false)
        {
            try
            {
                // With five arguments, overload resolution picks the private static AssignBi(ids,
                // blocked, biIdentifier, isReference, downloadOnly), not this method. Passing one
                // argument too few would bind back to this public overload and recurse forever.
                return AssignBi(ids, blocked, biIdentifier, false, downloadOnly);
            }
            catch (Exception e)
            {
                // Only the image identifier is attached. The id lists are not, because they can be
                // long.
                e.Data["biIdentifier"] = ToString(biIdentifier);
                throw;
            }
        }

        /// <summary>
        /// Assigns app layers to all devices (users) bound to the devices that are given as an input
        /// </summary>
        /// <param name="ids">The ids of the devices</param>
        /// <param name="blocked">Blocked pvds</param>
        /// <param name="addedLayerIdentifiers">The layers to assign</param>
        /// <param name="removedLayerIdentifiers">The layers to unassign</param>
        /// <param name="downloadOnly"> true if selection of download only profile;  false if default value or selection of Update as per policies profile</param>
        /// <returns>The groups of layers that were changed</returns>
        public TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly = false)
        {
            try
            {
                // Six arguments bind to the private static UpdateAppLayers. This public overload
                // takes at most five.
                return UpdateAppLayers(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers, false, downloadOnly);
            }
            catch (Exception e)
            {
                // Lists are flattened through ToStringForArr, so a null list appears as "null" and
                // each default element as "null/0".
                e.Data["addedLayerIdentifiers"] = ToStringForArr(addedLayerIdentifiers);
                e.Data["removedLayerIdentifiers"] = ToStringForArr(removedLayerIdentifiers);
                throw;
            }
        }

        /// <summary>
        /// Assigns a new version of the OS to the computers listed in the IList, and updates their cvds.
        /// </summary>
        /// <param name="ids">Computers to be updated.</param>
        /// <param name="biIdentifier">Identifies the OS version to be assigned</param>
        /// <param name="blocked">ids of computers in edit state</param>
        /// <returns>TaskInfo response identifier of the new task</returns>
        public TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier)
        {
            try
            {
                // AssignBiToReference always passes downloadOnly = false; a reference assignment
                // has no download-only mode.
                return AssignBi(ids, blocked, biIdentifier, true, false); // reference = TRUE ; downloadOnly = FALSE
            }
            catch (Exception e)
            {
                e.Data["biIdentifier"] = ToString(biIdentifier);
                throw;
            }
        }
        /// <summary>
        ///  Assigns app layers to all reference cvds that are given as an input
        /// </summary>
        /// <param name="ids">The ids of the CVDs</param>
        /// <param name="blocked">The ids of busy CVDs that can not be assigned</param>
        /// <param name="addedLayerIdentifiers">The layers to assign</param>
        /// <param name="removedLayerIdentifiers">The layers to unassign</param>        
        /// <returns>The groups of layers that were changed</returns>
        public TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers)
        {
            try
            {
                // The reference form always passes downloadOnly = false, as AssignBiToReference
                // does.
                return UpdateAppLayers(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers, true, false); // reference = TRUE ; downloadOnly = FALSE 
            }
            catch (Exception e)
            {
                e.Data["addedLayerIdentifiers"] = ToStringForArr(addedLayerIdentifiers);
                e.Data["removedLayerIdentifiers"] = ToStringForArr(removedLayerIdentifiers);
                throw;
            }
        }

        public TaskInfo UpgradeToThisAppLayers(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer)
        {
            // This collects every version of this layer up to and including the target version,
            // using the same lookup as GetBiVersions. All of those become the removed list, and
            // the target is also the single added layer. For example, upgrading to version 4 of a
            // layer with versions 1 to 4 passes 1, 2, 3 and 4 as removed and 4 as added.
            var currentlyAssignedLayers =
                logic.GetBiVersions(upgradeToThisAppLayer.ID, upgradeToThisAppLayer.Version).Select(x => x.GetImageIdentifier()).ToList();

            // The fifth argument is the public overload's downloadOnly, so this goes through the
            // public UpdateAppLayers and its exception decoration. Anything that
            // logic.GetBiVersions throws above is not decorated.
            return UpdateAppLayers(ids, blocked, new List<ImageIdentifier> { upgradeToThisAppLayer }, currentlyAssignedLayers, false);
        }

        public TaskInfo UpgradeToThisAppLayersReferenceCvds(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer)
        {
            // Same derivation as UpgradeToThisAppLayers. The reference path goes through
            // UpdateAppLayersToReference, which always uses downloadOnly = false.
            var currentlyAssignedLayers =
                logic.GetBiVersions(upgradeToThisAppLayer.ID, upgradeToThisAppLayer.Version).Select(x => x.GetImageIdentifier()).ToList();
            return UpdateAppLayersToReference(ids, blocked, new List<ImageIdentifier> { upgradeToThisAppLayer }, currentlyAssignedLayers);
        }

        /// <summary>
        /// Shared body of AssignBi and AssignBiToReference. It is static and uses only the static
        /// fields, so it relies on Initialize having run.
        /// </summary>
        private static TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked,
                                        ImageIdentifier biIdentifier, bool isReference, bool downloadOnly)
        {
            // The audit is written before the dictionary is built. A duplicate or invalid id list
            // therefore still leaves an audit record even though nothing reaches logic.
            auditEventGenerator.AuditAssignBi(biIdentifier, ids, downloadOnly);
            // The flags are rebuilt on every call. Migrate is always false on this path, and
            // KeepDomainInfo is always true.
            AssignBiFlags flags = new AssignBiFlags()
				{
					DownloadOnly = downloadOnly,
					IsReference = isReference,
					Migrate = false,
					KeepDomainInfo = true
			};
            // Every device gets a null DomainInfo. Together with KeepDomainInfo = true, an
            // assignment never carries new domain data. ToDictionary throws ArgumentException on a
            // duplicate PvdId and ArgumentNullException if ids is null, so ids must be non-null
            // and distinct.
            var idsToDomainInfoMap = ids.ToDictionary(p => p, d => (DomainInfo)null);
            // A null blocked list is replaced with an empty one, so logic always receives a
            // non-null list. An explicit empty list and null behave the same.
            return logic.AssignBi(idsToDomainInfoMap, blocked ?? new List<PvdId>(), biIdentifier, flags).ToTaskInfo();
        }

        private static TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool isReference, bool downloadOnly)
        {
            // As in AssignBi, the audit comes first, so a null ids list (which would make Select
            // throw below) still produces a record.
            auditEventGenerator.AuditUpdateLayers(addedLayerIdentifiers, removedLayerIdentifiers, ids, downloadOnly);
            AssignBiFlags flags = new AssignBiFlags()
            {
                DownloadOnly = downloadOnly,
                IsReference = isReference,
                Migrate = false,
                KeepDomainInfo = true
            };

            // Builds one pair per id with null DomainInfo. Unlike AssignBi this is a list, not a
            // dictionary, so duplicate ids are passed through rather than rejected here.
            var cvdIdDomainInfoPairList = ids.Select(x => new CvdIdDomainInfoPair{PvdId = x, DomainInfo = null}).ToList();
            return logic.UpdateAppLayers(cvdIdDomainInfoPairList, blocked ?? new List<PvdId>(), addedLayerIdentifiers, removedLayerIdentifiers, flags).ToTaskInfo();
        }

        public TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly)
        {
            // The audit argument is a dictionary keyed by PvdId. ToDictionary throws on a
            // duplicate PvdId while the audit arguments are being built, so with duplicates
            // neither the audit nor logic runs.
            auditEventGenerator.AuditMigrate(biIdentifier, appLayerIdentifiers, migrationPairs.ToDictionary(x => x.PvdId, x => x.DomainInfo), downloadOnly);
            // Migration is the only assignment path with KeepDomainInfo = false and Migrate =
            // true. The per-device DomainInfo from migrationPairs is meant to replace what the
            // devices have.
            AssignBiFlags flags = new AssignBiFlags()
			{
				DownloadOnly = downloadOnly,
				IsReference = false,
				Migrate = true,
				KeepDomainInfo = false
			};
			// The empty list in the fifth position means a migration never removes app layers by
			// itself; only the base image and appLayerIdentifiers are applied.
			return logic.AssignBaseAndAppLayers(migrationPairs , blocked ?? new List<PvdId>(), biIdentifier, appLayerIdentifiers, new List<ImageIdentifier>(), flags).ToTaskInfo();
        }

        /// <summary>
        /// Creates and assigns new cvds to devices, based on given base image and given app layers
        /// </summary>
        /// <param name="ids"> ids of IoForge devices to be assigned</param>
        /// <param name="blocked">ids of computers in edit state</param>
        /// <param name="biIdentifier">BI id and version with which the assignment will be performed</param>
        /// <param name="policyIdentifier">policy id and version with which the assignment will be performed</param>
        /// <param name="domainInfo">The domain information.</param>
        /// <param name="volumeId">id for the volume where the cvds physical files will reside</param>
        /// <param name="downloadOnly">true if selection of download only profile;  false if default value or selection of Update as per policies profile</param>
        /// <returns>TaskInfo response identifier of the new task</returns>
        public TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, 
                PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)

        {
            // The empty list in the audit stands for "no app layers", so this provisioning and
            // BaseWithAppLayersProvisioning produce the same kind of record.
            auditEventGenerator.AuditDeviceProvisioning(ids, biIdentifier, new List<ImageIdentifier>(), domainInfo, policyIdentifier, downloadOnly);
            // blocked is passed to logic as given. Unlike the PvdId-based paths, a null list is
            // not replaced here.
            return logic.DeviceProvisioning(ids, blocked, biIdentifier, policyIdentifier, domainInfo, volumeId, downloadOnly).ToTaskInfo();
        }

        /// <summary>
        /// Creates and assigns new cvds to devices, based on given base image and given app layers
        /// </summary>
        /// <param name="ids"> ids of IoForge devices to be assigned</param>
        /// <param name="blocked">ids of computers in edit state</param>
        /// <param name="biIdentifier">BI id and version with which the assignment will be performed</param>
        /// <param name="appLayerIdentifiers">IDs of the app layers to be included with provisioning</param>
        /// <param name="policyIdentifier">policy id and version with which the assignment will be performed</param>
        /// <param name="domainInfo">The domain information.</param>
        /// <param name="volumeId">id for the volume where the cvds physical files will reside</param>
        /// <param name="downloadOnly">true if selection of download only profile;  false if default value or selection of Update as per policies profile</param>
        /// <returns>TaskInfo response identifier of the new task</returns>
        public TaskInfo BaseWithAppLayersProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers,
                PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            auditEventGenerator.AuditDeviceProvisioning(ids, biIdentifier, appLayerIdentifiers, domainInfo, policyIdentifier, downloadOnly);
            // The audit and logic receive the same appLayerIdentifiers list, in the same order.
            return logic.DeviceProvisioning(ids, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, downloadOnly).ToTaskInfo();
        }

        /// <summary>
        /// Creates and assigns new cvds to devices, based on given base image and given app layers.
        /// This method accepts following relation : ContainerId - DomainInfo. (each container - specific domain info)
        /// </summary>
        /// <param name="devicePairs"> relational container for ids of IoForge devices to be assigned both with their domain infos</param>
        /// <param name="blocked">ids of computers in edit state</param>
        /// <param name="biIdentifier">BI id and version with which the assignment will be performed</param>
        /// <param name="appLayerIdentifiers">IDs of the app layers to be included with provisioning</param>
        /// <param name="policyIdentifier">policy id and version with which the assignment will be performed</param>
        /// <param name="volumeId">id for the volume where the cvds physical files will reside</param>
        /// <param name="downloadOnly">true if selection of download only profile;  false if default value or selection of Update as per policies profile</param>
        /// <returns>TaskInfo response identifier of the new task</returns>
        public TaskInfo BaseWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers,
                PolicyIdentifier policyIdentifier, int volumeId, bool downloadOnly = false)
        {
            // ToDictionary keyed by ContainerId runs while the audit arguments are being built. A
            // duplicate container in devicePairs throws ArgumentException before anything is
            // audited or provisioned.
            auditEventGenerator.AuditDeviceProvisioning(biIdentifier, appLayerIdentifiers, policyIdentifier, devicePairs.ToDictionary(x => x.ContainerId, x => x.DomainInfo), downloadOnly);
            return logic.DeviceProvisioning(devicePairs, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, volumeId, downloadOnly).ToTaskInfo();
        }

        /// <summary>
        /// Creates and assigns new cvds to devices, based on given base image, app layer group, and given app layers.
        /// Results with the LayerDownloadTask and not with MigrationTask (Both with and without domain info), as before.
        /// </summary>
        public TaskInfo LayerGroupProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, LayerGroupId layerGroupId,  
            ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId)
        {  
            // The trailing false is downloadOnly. This provisioning path has no parameter for it,
            // so layer-group provisioning is never download-only.
            auditEventGenerator.AuditDeviceProvisioning(ids, layerGroupId, biIdentifier, appLayerIdentifiers, domainInfo, policyIdentifier, false);
            return logic.DeviceProvisioning(ids, blocked, layerGroupId, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, false).ToTaskInfo();
        }

        #region validateAssignment

        /// <summary>
        /// Validates the layers' assignment.
        /// </summary>
        /// <param name="pvds">The Pvds to be validated</param>
        /// <param name="biIdentifier">Identifies the BI version to be validated</param>
        /// <param name="addedLayerIdentifiers">layers to be assigned</param>
        /// <param name="removedLayerIdentifiers">layers to be un-assigned</param>
        /// <param name="downloadOnly">true if selection of download only profile;  false if default value or selection of Update as per policies profile</param>
        /// <returns>The validation result</returns>
        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
        {
            // Validation only: nothing is audited, and no state change happens in this class.
            return logic.ValidateLayersAssignment(pvds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers,
                                                  downloadOnly);
        }

        /// <summary>
        /// Validates the OS/version's assignment.
        /// </summary>
        /// <param name="pvdIds">Pvds which should be validated</param>        
        /// <returns></returns>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvdIds)
        {
            return logic.ValidateBiEnforcement(pvdIds);
        }

        /// <summary>
        /// Validates the OS/version's assignment of existing device.
        /// </summary>        
        /// <param name="layerIdentifiers">layers to be assigned</param>
        /// <param name="biIdentifier">Identifies the BI version to be validated</param>
        /// <param name="containerIds"> ContainerIds for which validation should be performed </param>
        /// <returns></returns>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, 
                                    ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            try
            {
                // Both the image and the layer list are attached. The layer list is stored under
                // "addedLayerIdentifiers" to match the key used by the assignment methods.
                return logic.ValidateBiAssignmentForDevice(containerIds, biIdentifier, layerIdentifiers);
            }
            catch (Exception e)
            {
                e.Data["biIdentifier"] = ToString(biIdentifier);
                e.Data["addedLayerIdentifiers"] = ToStringForArr(layerIdentifiers);
                throw;
            }
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            try
            {
                // The dictionary is flattened into a list of pairs in the dictionary's enumeration
                // order. Because the keys come from a dictionary, each PvdId appears at most once.
                return logic.ValidateMigration(migrationPairs.Select(x => new CvdIdDomainInfoPair
				{
					DomainInfo = x.Value,
					PvdId = x.Key
				}).ToList(), biIdentifier, appLayerIdentifiers);

            }
            catch (Exception e)
            {
                e.Data["biIdentifier"] = ToString(biIdentifier);
                e.Data["addedLayerIdentifiers"] = ToStringForArr(appLayerIdentifiers);
                throw;
            }
        }
        #endregion //validateAssignment

        #endregion Assigment functions and validations

        #region Pvd Management

        /// <summary>
        /// Gets full manageme-side content of a device + next cvd [ contains a sufficient content,
        /// required only by the Management size ]
        /// </summary>
        /// <param name="pvdId">The Pvd identifier.</param>
        /// <returns>The CVD info.</returns>
        public ManagementCvdInfo GetCvdInfo(PvdId pvdId)
        {
            try
            {
                // ReadCommitted is given explicitly here. GetReferenceCvdInfo below uses
                // RunQuery's default isolation instead. Translation runs inside the callback so
                // that entity data is read while the query's session is open.
                return serverStorage.RunQuery(
                    s => Translate.ToManagementCvdInfo(serverStorage, logic.GetCvdInfo(pvdId, false)), System.Data.IsolationLevel.ReadCommitted);
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        /// <summary>
        /// Gets full manageme-side content of a device + next cvd [ contains a sufficient content,
        /// required only by the Management size ]
        /// </summary>
        /// <param name="pvdId">The Pvd identifier.</param>
        /// <returns>The CVD info.</returns>
        public ManagementCvdInfo GetReferenceCvdInfo(PvdId pvdId)
        {
            try
            {

                // Same as GetCvdInfo except for the reference flag (true) and the isolation level,
                // which is left to RunQuery's default.
                return serverStorage.RunQuery(s => Translate.ToManagementCvdInfo(serverStorage, logic.GetCvdInfo(pvdId, true)));
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        #endregion Pvd Management

        #region Device Management


        /// <summary>
        /// Gets a device info.
        /// </summary>
        /// <param name="containerId">he identifier of the device.</param>
        /// <returns>The device information.</returns>
        public ContainerInfo GetContainerInfo(ContainerId containerId)
        {
            try
            {
                // The container is loaded and converted inside the same RunQuery callback, so the
                // conversion happens while the session is open.
                return serverStorage.RunQuery(s => logic.GetContainer(containerId).ToContainerInfo());
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                throw;
            }
        }

        public ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId)
        {
            try
            {
                return logic.GetContainerCharacteristics(containerId);
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                throw;
            }
        }

        public AgentInformation GetContainerAgentInfo(ContainerId containerId)
        {
            try
            {
                return logic.GetContainerAgentInfo(containerId);
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                throw;
            }
        }

        #region Listing and Filtering

        /// <summary>
        /// Gets a page of containers of the type specified.
        /// </summary>
        /// <param name="type">Container Type.</param>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<ContainerInfo> NextContainers(ContainerType type, PageProperties pageProperties)
        {
            return logic.NextContainers(type, pageProperties).ToContainerInfoQueryPage();
        }

        /// <summary>
        /// Navigates to the container's page, when ordering by the given properties.
        /// </summary>
        /// <param name="type">Container Type.</param>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <param name="containerId">Container id to navigate to.</param>
        /// <returns>The Container's page</returns>
        public QueryPage<ContainerInfo> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId)
        {
            return logic.GetContainersPageOf(type, pageProperties, containerId).ToContainerInfoQueryPage();
        }

        /// <summary>
        /// Gets a list of containers by id.
        /// </summary>
        /// <param name="containerIds">The Container ids.</param>
        /// <returns>The Container info list.</returns>
        public IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds)
        {
            return logic.GetContainers(containerIds).ToContainerInfoList();
        }

        /// <summary>
        /// Gets a page of events.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<EventInfo> NextEvents(PageProperties pageProperties)
        {
            return logic.NextEvents(pageProperties).ToEventInfoQueryPage();
        }

        /// <summary>
        /// Gets a page of audit events.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties)
        {
            return logic.NextAuditEvents(pageProperties).ToAuditEventInfoQueryPage();
        }

        /// <summary>
        /// Gets a list of events by id.
        /// </summary>
        /// <param name="eventIds">The event ids.</param>
        /// <returns>The event info lists.</returns>
        public IList<EventInfo> GetEvents(IList<EventId> eventIds)
        {
            return logic.GetEvents(eventIds).ToEventInfoList();
        }

        /// <summary>
        /// Gets a page of sis reports.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ReportInfo> NextReports(PageProperties pageProperties)
        {
            return logic.NextReports(pageProperties).ToReportInfoQueryPage();
        }

        public IList<ReportInfo> GetReports(IList<ReportId> reportIds)
        {
            return logic.GetReports(reportIds).ToReportInfoList();
        }

        /// <summary>
        /// Gets a page of servers.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ServerNode> NextServers(PageProperties pageProperties)
        {
            // The explicit cast requires logic to return an object whose runtime type is
            // QueryPage<ServerNode>. Any other type throws InvalidCastException here, not inside
            // logic.
            return (QueryPage<ServerNode>)logic.NextServers(pageProperties);
        }

		public QueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties)
		{
			// Same runtime-type requirement as NextServers, for QueryPage<GatewayServerNode>.
			return (QueryPage<GatewayServerNode>)logic.NextGatewayServers(pageProperties);
		}

        public QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties)
        {
            // Same runtime-type requirement as NextServers, for QueryPage<VolumeWithCvdCount>.
            return (QueryPage<VolumeWithCvdCount>)logic.NextVolumes(pageProperties);
        }

        public IList<ServerNode> GetServers(IList<long> serverIds)
        {
            return logic.GetServers(serverIds);
        }

		public IList<GatewayServerNode> GetGatewayServers(IList<long> gatewayServerIds)
		{
			return logic.GetGatewayServers(gatewayServerIds);
		}

		public int RegistGatewayServer(GatewayServerNode node)
		{
			// The gateway server is audited as an edge server. The audit is written before logic
			// assigns the returned id, so the record cannot contain that id.
			auditEventGenerator.AuditAddEdgeServer(node);
			return logic.RegistGatewayServer(node);
		}

        public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids)
        {
            return logic.GetVolumes(ids);
        }

        /// <summary>
        /// Gets a page of transactions.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties)
        {
            return logic.NextTransactions(pageProperties).ToTransactionInfoQueryPage();
        }

        /// <summary>
        /// Generates projection based on transaction table.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties)
        {
            return logic.GetTransactionProjections(pageProperties).ToQueryPage();
        }

        /// <summary>
        /// Generates projection based on the sub transaction table.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties)
        {
            return logic.GetSubTransactionProjections(pageProperties).ToQueryPage();
        }

        /// <summary>
        /// Generates projection based on the assignment table.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties)
        {
            return logic.GetAssignmentProjections(pageProperties).ToQueryPage();
        }

        /// <summary>
        /// Generate projection of all clients with their disconnect status for last x hours
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <param name="hoursBack">how many hours back to query.</param>
        /// <returns></returns>
        public QueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack)
        {
            return logic.GetDisconnectInfo(pageProperties, hoursBack).ToQueryPage();
        }

        /// <summary>
        /// Generates a projection based on the event table.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns>A projection query page based on the event table.</returns>
        public QueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties)
        {
            return logic.GetEventProjections(pageProperties).ToQueryPage();
        }

        /// <summary>
        /// Generates a projection based on the container table.
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <param name="containerType">The type of container to retrieve.</param>
        /// <returns>A projection query page based on the container table.</returns>
        public QueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType)
        {
            return logic.GetContainerProjections(pageProperties, containerType).ToQueryPage();
        }

		/// <summary>
		/// Generates a projection based on the container table.
		/// </summary>
		/// <param name="pageProperties">Descriptor for the page.</param>
		/// <returns>A projection query page based on the container table.</returns>
		public QueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties)
		{
			return logic.GetCvdProjections(pageProperties).ToQueryPage();
		}

        /// <summary>
        /// Gets a list of transactions by id.
        /// </summary>
        /// <param name="transactionIds">The transaction ids.</param>
        /// <returns>The transaction info list.</returns>
        public IList<TransactionInfo> GetTransactions(IList<TransactionId> transactionIds)
        {
            return logic.GetTransactions(transactionIds).ToTransactionInfoList();
        }

		#endregion // Listing and Filtering

		#endregion Device Management

		#region Driver Management

		/// <summary>
		/// Gets a page of drivers.
		/// </summary>
		/// <param name="pageProperties">Descriptor for the page.</param>
		/// <returns>The drivers page.</returns>
		public QueryPage<DriverInfo> NextDrivers(PageProperties pageProperties)
		{
			return logic.NextDrivers(pageProperties).ToDriverInfoQueryPage();
		}

		/// <summary>
		/// Gets a driver.
		/// </summary>
		/// <param name="driverId">The driver id.</param>
		/// <returns>The driver</returns>
		public DriverInfo GetDriverInfo(DriverId driverId)
		{
			 return serverStorage.RunQuery(s =>
            {
                // A single-element list is passed to the batch lookup. Unless exactly one driver
                // comes back (zero for an unknown id, or more than one), the method returns null
                // rather than throwing.
                IList<Driver> drivers = logic.GetDrivers(new List<DriverId> { driverId });
                // Count is compared with != 1, not == 0, so more than one match also yields null.
                if (drivers.Count != 1)
                    return null;
                // The folder data is resolved through databaseEnvironment inside the same RunQuery
                // callback. databaseEnvironment is never cleared by Shutdown, but it is set only
                // by Initialize.
                return Translate.ToDriverInfoWithFolders(databaseEnvironment, drivers[0]);
            });
		}

		/// <summary>
		/// Gets a list of drivers by id.
		/// </summary>
		/// <param name="driverIds">The driver ids.</param>
		/// <returns>The driver info list.</returns>
		public IList<DriverInfo> GetDrivers(IList<DriverId> driverIds)
		{
			return logic.GetDrivers(driverIds).ToDriverInfoList();
		}

		#endregion // Driver Management

        /// <summary>
        /// Gets a page of sub-transactions of the given aggregated transaction.
        /// </summary>
        /// <param name="aggregated">The aggregated transaction id.</param>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties)
        {
            return logic.NextSubTransactions(aggregated, pageProperties).ToSubTransactionInfoList();
        }

        /// <summary>
        /// Gets a list of the pvd sub transactions
        /// </summary>
        /// <param name="pvdId">The pvd identifier.</param>
        /// <returns>A list of sub transactions.</returns>
        public IList<SubTransactionInfo> ListPvdSubTransactions(PvdId pvdId)
        {
            try
            {
                return logic.ListPvdSubTransactions(pvdId).ToSubTransactionInfoList();
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        /// <summary>
        /// Gets a server side default map between operations and roles permissions.
        /// </summary>
        /// <returns>The permissions list.</returns>
        public PermissionsListInfo GetPermissions()
        {
            return logic.GetPermissions();
        }

        /// <summary>
        /// Gets audit events by id.
        /// </summary>
        /// <param name="eventIds">The event ids.</param>
        /// <returns>The audit event info list.</returns>
        public IList<AuditEventInfo> GetAuditEvents(IList<long> eventIds)
        {
            return logic.GetAuditEvents(eventIds).ToAuditEventInfoList();
        }

        #region Operations on devices
        /// <summary>
        /// Allows network operations.
        /// </summary>
        /// <param name="containerIds">The container ids.</param>
        /// <param name="allow">True to allow operations, false to disallow.</param>
        public void AllowNetworkOperations(IList<ContainerId> containerIds, bool allow)
        {
            auditEventGenerator.AuditAllowNetworkOperations(containerIds, allow);
            logic.AllowNetworkOperations(containerIds, allow);
        }

        #endregion


        #region Operations on collection
        /// <summary>
        /// Allows collection network operations.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        /// <param name="allow">True to allow operations, false to disallow.</param>
        public void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow)
        {
            auditEventGenerator.AuditAllowCollectionNetworkOperations(collectionIds, allow);
            logic.AllowCollectionNetworkOperations(collectionIds, allow);
        }
        #endregion Operations

        #region Listing functions

        /// <summary>
        /// Removes the specified events.
        /// </summary>
        /// <param name="ids">The ids of the events to remove.</param>
        public void DeleteEvents(IList<EventId> ids)
        {
            auditEventGenerator.AuditDeleteEvents(ids);
            logic.DeleteEvents(ids);
        }

        /// <summary>
        /// Removes all events complying the filters.
        /// </summary>
        /// <param name="filters">The filter for events to remove.</param>
        public void DeleteEventsByFilter(FilterExpression filters)
        {
            auditEventGenerator.AuditDeleteEvents(filters);
            logic.DeleteEventsByFilter(filters);
        }

        /// <summary>
        /// Gets exceptions of the given event.
        /// </summary>
        /// <param name="id">The event id.</param>
        /// <returns>The exceptions string.</returns>
        public string GetEventException(EventId id)
        {
            try
            {
                return logic.GetEventException(id);
            }
            catch (Exception e)
            {
                e.Data["id"] = ToString(id);
                throw;
            }
        }

        /// <summary>
        /// Gets a policy versions. The latest (including maxVersion) the first one
        /// </summary>
        /// <param name="maxVersion">The maximal version to retrieve.</param>
        /// <param name="policyId">The policy id.</param>
        /// <returns>The policy info list.</returns>
        public IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion)
        {
            try
            {
                return logic.GetPolicyVersions(policyId, maxVersion).ToPolicyInfoList();
            }
            catch (Exception e)
            {
                e.Data["policyId"] = ToString(policyId);
                e.Data["maxVersion"] = ToString(maxVersion);
                throw;
            }
        }

        public ImageVersion GetLatestPolicyVersion(int policyId)
        {
            try
            {
                return logic.GetLatestPolicyVersion(policyId);
            }
            catch (Exception e)
            {
                e.Data["policyId"] = ToString(policyId);
                throw;
            }
        }

        /// <summary>
        /// Wake up containers...
        /// </summary>        
        /// <param name="containerIds">the container identifiers to be waken up</param>
        public void WakeUpContainer(IList<ContainerId> containerIds, bool resetUploadCounter)
        {
            // No audit record is written for waking containers. The same holds for
            // RebuildLocalCache, WakeUpCollection and UpdateCvdComment below.
            logic.WakeupContainers(containerIds, resetUploadCounter);
        }

        /// <summary>
        /// Rebuilds the container's cache
        /// </summary>        
        /// <param name="containerIds">the container identifiers to be waken up</param>
        public void RebuildLocalCache(IList<ContainerId> containerIds)
        {
            logic.RebuildLocalCache(containerIds);
        }

        /// <summary>
        /// Wake up collections...
        /// </summary>        
        /// <param name="collectionIds">the collection identifiers to be waken up</param>
        public void WakeUpCollection(IList<CollectionId> collectionIds, bool resetUploadCounter)
        {
            logic.WakeupCollection(collectionIds, resetUploadCounter);
        }

        /// <summary>
        /// Gets mini server status
        /// </summary>        
        public MiniServerStatus GetServerStatus()
        {
            return logic.GetServerStatus();
        }

        /// <summary>
        /// Gets the running tasks for a cvd
        /// </summary>
        /// <param name="pvdId">The cvd id for tasks</param>
        /// <returns>The running tasks</returns>
        public WorkTasks GetRunningCvdTask(PvdId pvdId)
        {
            try
            {
                return logic.GetRunningCvdTask(pvdId);
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        #endregion Listing functions

        #region Policies Functions

        /// <summary>
        /// Gets a page of policies.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<PolicyInfo> NextPolicies(PageProperties pageProperties)
        {
            return logic.NextPolicies(pageProperties).ToPolicyInfoQueryPage();
        }

        /// <summary>
        /// Gets policies by IDs for the admin web client.
        /// </summary>
        /// <param name="policyIds">The IDs of the policies to retrieve info on.</param>
        /// <returns>Policy info for the given policy IDs</returns>
        public IList<PolicyInfo> GetPolicies(IList<int> policyIds)
        {
            return logic.GetPolicies(policyIds).ToPolicyInfoList();
        }

        #endregion // Policies Functions


        #region Rules Functions

        /// <summary>
        /// Gets a page of <see cref="BIRulesDetailsInfo">BI rules details</see>.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<BIRulesDetailsInfo> NextBiRulesDetails(PageProperties pageProperties)
        {
            return logic.NextBiRulesDetails(pageProperties).ToBiRulesDetailsInfoQueryPage();
        }

        /// <summary>
        /// Gets BI rules details by IDs for the admin web client.
        /// </summary>
        /// <param name="biRulesIds">The IDs of the BI rules to retrieve info on.</param>
        /// <returns>BI rules details info for the given BI rules IDs</returns>
        public IList<BIRulesDetailsInfo> GetBiRulesDetailsList(IList<BIRulesId> biRulesIds)
        {
            return logic.GetBiRulesDetails(biRulesIds).ToBiRulesDetailsInfoList();
        }


        #endregion // Rules Functions

        #region CVD managment

        /// <summary>
        /// Gets a page of cvds.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            // Each cvd page method fetches and translates inside one RunQuery callback, handing
            // serverStorage to the translator so it can resolve more data while the session is
            // open.
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextPvds(pageProperties)));
        }

        public QueryPage<CvdAppLayerInfo> NextCvdAppLayers(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => logic.NextCvdAppLayers(pageProperties).ToCvdBaseImagesQueryPage());
        }

        /// <summary>
        /// Get just basic info on cvds for quick search (does not fully resolve the cvds e.g. assigned BIs and several properties)
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<UserCvdQuickSearchInfo> NextCvds(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => Translate.ToUserCvdQuickSearchQueryPage(serverStorage, logic.NextCvds(pageProperties)));
        }

        /// <summary>
        /// Gets a page of cvds that are deleted (and not purged).
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextArchivedPvds(pageProperties)));
        }

        /// <summary>
        /// Navigates to the device's page, when ordering by the given properties.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <param name="pvdId">The device to navigate to.</param>
        /// <returns>The device's page</returns>
        public QueryPage<ManagementCvdInfo> GetPvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.GetPvdsPageOf(pageProperties, pvdId)));
        }

        /// <summary>
        /// Gets a page of <see cref="Pvd">reference cvds</see>.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ManagementCvdInfo> NextReferencePvds(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(
                s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextReferencePvds(pageProperties)));
        }

        /// <summary>
        /// Gets a page of <see cref="Pvd">all pvds (= cvds and reference cvds)</see>.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties)
        {
            return
                serverStorage.RunQuery(s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextAllPvds(pageProperties)));
        }

        /// <summary>
        /// Gets a page of cvds migrations status infos. Each info shows the total and the current download progress of a cvd's migration, based on the mutual download mode
        /// </summary>       
        /// <returns></returns>
        public QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties)
        {
            return
                serverStorage.RunQuery(
                    s => Translate.ToCvdMigrationDownloadStatusInfoQueryPage(serverStorage, logic.NextCvdsMigrationDownloadOnlyStatuses(pageProperties)));
        }

        /// <summary>
        /// Navigates to the device's page, when ordering by the given properties.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <param name="pvdId">The device to navigate to.</param>
        /// <returns>The device's page</returns>
        public QueryPage<ManagementCvdInfo> GetReferencePvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return
                serverStorage.RunQuery(
                    s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.GetReferencePvdsPageOf(pageProperties, pvdId)));
        }

        /// <summary>
        /// Navigates to the device's page, when ordering by the given properties.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <param name="pvdId">The device to navigate to.</param>
        /// <returns>The device's page</returns>
        public QueryPage<ManagementCvdInfo> GetAllPvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return
                serverStorage.RunQuery(
                    s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.GetAllPvdsPageOf(pageProperties, pvdId)));
        }

        /// <summary>
        /// Gets the history of a device: creation, assignments, uploads, and behaviors.
        /// </summary>
        /// <param name="cvdId">CVD id of the device.</param>
        /// <param name="includeSteadyStateTransactions">Whether to include steady state transaction.</param>
        /// <param name="includeDebugEvents">Whether to include debug events.</param>
        /// <returns>History list, in ascending time order.</returns>
        public IList<CvdHistoryEventInfo> GetPvdHistory(PvdId cvdId, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            try
            {
                // The trailing false selects the device history. GetReferencePvdHistory passes
                // true and is otherwise the same.
                return serverStorage.RunQuery(s => logic.GetPvdHistory(cvdId, includeSteadyStateTransactions, includeDebugEvents, false).ToCvdHistoryEventInfoList());
            }
            catch (Exception e)
            {
                e.Data["cvdId"] = ToString(cvdId);
                // A false flag is stored as "null/0", because false equals default(bool).
                e.Data["includeSteadyStateTransactions"] = ToString(includeSteadyStateTransactions);
                throw;
            }
        }

        /// <summary>
        /// Gets the history of a <see cref="Pvd">reference cvd</see>: creation, assignments, uploads.
        /// </summary>
        /// <param name="cvdId">CVD id of the device.</param>
        /// <param name="includeSteadyStateTransactions">Whether to include steady state transaction.</param>
        /// <param name="includeDebugEvents">Whether to include debug events.</param>
        /// <returns>History list, in ascending time order.</returns>
        public IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId cvdId, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            try
            {
                return serverStorage.RunQuery(s => logic.GetPvdHistory(cvdId, includeSteadyStateTransactions, includeDebugEvents, true).ToCvdHistoryEventInfoList());
            }
            catch (Exception e)
            {
                e.Data["cvdId"] = ToString(cvdId);
                e.Data["includeSteadyStateTransactions"] = ToString(includeSteadyStateTransactions);
                throw;
            }
        }

        /// <summary>
        /// Gets a list of devices by id.
        /// </summary>
        /// <param name="pvdIds">The device ids.</param>
        /// <returns>The device info list.</returns>
        public IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoList(serverStorage, logic.GetPvds(pvdIds)));
        }

        /// <summary>
        /// Gets a list of <see cref="Pvd">reference cvds</see> by id.
        /// </summary>
        /// <param name="pvdIds">The reference cvd ids.</param>
        /// <returns>The reference cvd info list.</returns>
        public IList<ManagementCvdInfo> GetReferencePvds(IList<PvdId> pvdIds)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoList(serverStorage, logic.GetReferencePvds(pvdIds)));
        }

        #endregion CVD management

        #region BIs

        /// <summary>
        /// Gets a page of Base Images.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties)
        {
            return logic.NextBIs(pageProperties).ToBIInfoQueryPage();
        }

        /// <summary>
        /// Gets Base Images by IDs for the admin web client.
        /// </summary>
        /// <param name="biids">The IDs of the BIs to retrieve info on.</param>
        /// <returns>Base image info for the given BI IDs</returns>
        public IList<BaseImageInfo> GetBIs(IList<int> biids)
        {
            return logic.GetBIs(biids).ToBiInfoList();
        }

		#endregion

		#region Domain: Groups managment

		/// <summary>
		/// Gets a page of domain groups.
		/// </summary>
		/// <param name="role">The role id</param>
		/// <param name="pageProperties"></param>
		/// <returns></returns>
		public QueryPage<GroupInfo> NextGroups(RoleId role, PageProperties pageProperties)
		{
			return logic.NextGroups(role, pageProperties).ToGroupInfoQueryPage();
		}

		/// <summary>
		/// Gets a list of domain groups by id.
		/// </summary>
		/// <param name="groupIds">The domain group ids.</param>
		/// <returns>The domain group info list.</returns>
		public IList<GroupInfo> GetGroups(IList<GroupId> groupIds)
		{
			return logic.GetGroups(groupIds).ToDomainGroupInfo();
		}

		#endregion // Domain: Groups managment

		#region Jobs Management

		/// <summary>
		/// Gets a page of jobs.
		/// </summary>
		/// <param name="pageProperties"></param>
		/// <returns></returns>
		public QueryPage<TaskInfo> NextTasks(PageProperties pageProperties)
		{
			return logic.NextTasks(pageProperties).ToTaskInfoQueryPage();
		}

		/// <summary>
		/// Gets a list of jobs by id.
		/// </summary>
		/// <param name="taskIds">The job ids.</param>
		/// <returns>The job info list.</returns>
		public IList<TaskInfo> GetTasks(IList<TaskId> taskIds)
		{
		    try
		    {
		        return logic.GetTasks(taskIds).ToTaskInfoList();
		    }
		    catch (Exception e)
		    {
                // This is the only method here that logs its own failure. It logs with an empty
                // message and then rethrows, so the caller still sees the original exception.
                logger.Error("", e);
		        throw;
		    }
		}

		#endregion // Jobs Management

		#region about ralsalia

		/// <summary>
		/// Updates the system license by a given license file.
		/// </summary>
		/// <param name="payload">The license file conteint.</param>
		/// <returns>The new license info.</returns>
		public LicenseInfo UpdateLicense(byte[] payload)
		{
			// All four license update methods share one audit call with no arguments, so the
			// record does not say which kind of license or input was used.
			auditEventGenerator.AuditUpdateLicense();
			return logic.UpdateLicense(payload);
		}

        /// <summary>
        /// Updates the system license by a given serial number.
        /// </summary>
        public LicenseInfo UpdateLicenseSerial(string serial)
        {
            auditEventGenerator.AuditUpdateLicense();
            // This is an overload of logic.UpdateLicense that takes the serial string, while
            // UpdateLicense above passes the byte payload.
            return logic.UpdateLicense(serial);
        }

	    /// <summary>
		/// Updates the RVM only license by a given license file.
		/// </summary>
		/// <param name="payload">The license file conteint.</param>
		/// <returns>The new license info.</returns>
		public LicenseInfo UpdateRvmLicense(byte[] payload)
		{
			auditEventGenerator.AuditUpdateLicense();
			return logic.UpdateRvmLicense(payload);
		}

        /// <summary>
        /// Updates the system license by a given RVM serial number.
        /// </summary>
        public LicenseInfo UpdateRvmLicenseSerial(string serial)
        {
            auditEventGenerator.AuditUpdateLicense();
            return logic.UpdateRvmLicenseSerial(serial);
        }


        #endregion
        
        /// <summary>
        /// Sets the given desktop policy as the factory policy.
        /// </summary>
        /// <param name="desktopPolicy">The desktop policy.</param>
        public void SetFactoryPolicy(DesktopPolicy desktopPolicy)
        {
            auditEventGenerator.AuditSetFactoryPolicy();
            logic.SetFactoryPolicy(desktopPolicy);
        }
        /// <summary>
        /// Adds a new policy to the database.
        /// </summary>
        /// <param name="desktopPolicy">The policy to add.</param>
        /// <param name="name">The policy name</param>
        /// <param name="description">The policy description</param>
        /// <returns>The policy identifier.</returns>
        public PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy,  string name, string description)
        {
            auditEventGenerator.AuditAddPolicy(name);
            return logic.AddPolicy(desktopPolicy, name, description);
        }

        /// <summary>
        /// Updates a policy's info.
        /// </summary>
        /// <param name="policyIdentifier">The policy</param>
        /// <param name="policyName">The new policy name</param>
        /// <param name="description">The new policy description</param>
        public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string policyName, string description)
        {
            auditEventGenerator.AuditUpdatePolicyInfo(policyIdentifier, policyName);
            logic.UpdatePolicyInfo(policyIdentifier, policyName, description);
        }

        /// <summary>
        /// Adds a new table of BI rules to the database.
        /// </summary>
        /// <param name="biRules">The BI rules to add.</param>
        /// <param name="name">The rules table name</param>
        /// <param name="description">The rule table description</param>
        /// <returns>The Bi rules identifier.</returns>
        public BIRulesId AddBiRules(BiRules biRules, string name, string description)
        {
            auditEventGenerator.AuditAddBiRules(name);
            return logic.AddBiRules(biRules, name, description);
        }

        /// <summary>
        /// Updates a BI rules table info.
        /// </summary>
        /// <param name="biRulesId">The BI rules to update.</param>
        /// <param name="name">The new BI rules name</param>
        /// <param name="description">The new BI rules description</param>
        public void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description)
        {
            auditEventGenerator.AuditUpdateBiRulesInfo(biRulesId, name);
            logic.UpdateBiRulesInfo(biRulesId, name, description);
        }

        /// <summary>
        /// Sets the given BI rules table as the default.
        /// </summary>
        /// <param name="biRulesId">The BI rules table.</param>
        public void SetAsDefaultRules(BIRulesId biRulesId)
        {
            auditEventGenerator.AuditSetAsDefaultBiRules(biRulesId);
            logic.SetAsDefaultRules(biRulesId);
        }

        /// <summary>
        /// Removes BI rules.
        /// </summary>
        /// <param name="biRulesIds">The id(s) of the BI rules to remove</param>
        public void RemoveBiRules(IList<BIRulesId> biRulesIds)
        {
            auditEventGenerator.AuditRemoveBiRules(biRulesIds);
            logic.RemoveBiRules(biRulesIds);

        }

        /// <summary>
        /// Creates a task that applies an app layer to the given device.
        /// </summary>
        public TaskInfo TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseImageIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            auditEventGenerator.AuditTestBiRulesDraft(biRulesId, pvdId, baseImageIdentifier, layerIdentifiers);
            return logic.TestBiRulesDraft(biRulesId, pvdId, baseImageIdentifier, layerIdentifiers).ToTaskInfo();
        }

        /// <summary>
        /// Updates a policy.
        /// </summary>        
        /// <param name="policyIdentifier">The policy identifier. (backwards compatibility with desktop pre V3.0 [uses empty layer])</param> 
        /// <param name="desktopPolicy">The policy content to replace</param>
        /// <returns>The new version of the policy.</returns>
        public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy)
        {
            auditEventGenerator.AuditUpdatePolicy(policyIdentifier);
            return logic.UpdatePolicy(policyIdentifier, desktopPolicy);
        }

        /// <summary>
        /// Adds the system's static minimal set.
        /// </summary>
        /// <param name="payload">The content.</param>
        /// <returns></returns>
        public bool AddStaticMinimalSet(byte[] payload)
        {
            auditEventGenerator.AuditAddStaticMinimalSet();
            return logic.AddStaticMinimalSet(payload);
        }

        /// <summary>
        /// Gets the static minimal set content.
        /// </summary>
        /// <returns></returns>
        public byte[] GetStaticMinimalSetContent()
        {
            // Returned as-is; a null from logic reaches the caller unchanged.
            return logic.GetStaticMinimalSetContent();
        }

        /// <summary>
        /// Removes the static minimal set.
        /// </summary>
        public void RemoveStaticMinimalSet()
        {
            auditEventGenerator.AuditRemoveStaticMinimalSet();
            logic.RemoveStaticMinimalSet();
        }

        /// <summary>
        /// Adds the desktop installer.
        /// </summary>
        /// <param name="payload">The content.</param>
        /// <returns></returns>
        public bool AddDesktopInstaller(byte[] payload)
        {
            auditEventGenerator.AuditAddDesktopInstaller();
            return logic.AddDesktopInstaller(payload);
        }
        /// <summary>
        /// Gets the desktop installer.
        /// </summary>
        /// <returns></returns>
        public byte[] GetDesktopInstaller()
        {
            return logic.GetDesktopInstaller();
        }

        /// <summary>
        /// Adds the base files list content.
        /// </summary>
        /// <param name="payload">The content.</param>
        /// <returns></returns>
        public bool AddCommonFilesList(byte[] payload)
        {
            auditEventGenerator.AuditAddCommonFilesList();
            return logic.AddCommonFilesList(payload);
        }

        /// <summary>
        /// Assigns a policy to devices.
        /// </summary>
        /// <param name="pvdIds">The devices.</param>
        /// <param name="policyIdentifier">The policy identifier. (backwards compatibility with desktop pre V3.0 [uses empty layer])</param>
        public void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier)
        {
            auditEventGenerator.AuditAssignPolicy(policyIdentifier, pvdIds);
            logic.AssignPolicy(pvdIds, policyIdentifier);
        }

        /// <summary>
        /// Assigns a policy to devices.
        /// </summary>
        /// <param name="pvdIds">The devices.</param>
        /// <param name="policyIdentifier">The policy identifier. (backwards compatibility with desktop pre V3.0 [uses empty layer])</param>
        public void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier)
        {
            auditEventGenerator.AuditAssignPolicy(policyIdentifier, pvdIds);
            logic.AssignPolicyToReference(pvdIds, policyIdentifier);
        }

        /// <summary>
        /// Gets policy info.
        /// </summary>
        /// <param name="policyIdentifier">The policy identifier. (backwards compatibility with desktop pre V3.0 [uses empty layer])</param>
        /// <returns>The policy info.</returns>
        public PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier)
        {
            try
            {
                return logic.GetPolicyInfo(policyIdentifier).ToPolicyInfo();
            }
            catch (Exception e)
            {
                e.Data["policyIdentifier"] = ToString(policyIdentifier);
                throw;
            }
        }

        /// <summary>
        /// Gets the policy's content.
        /// </summary>
        /// <param name="policyIdentifier">The policy identifier. (backwards compatibility with desktop pre V3.0 [uses empty layer])</param>
        /// <returns>The policy content.</returns>
        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier)
        {
            try
            {
                return logic.GetPolicyContent(policyIdentifier);
            }
            catch (Exception e)
            {
                e.Data["policyIdentifier"] = ToString(policyIdentifier);
                throw;
            }
        }

        public IList<DesktopPolicy> GetAllPolicyContent()
        {
            try
            {
                return logic.GetAllPolicyContent();
            }
            catch (Exception e)
            {
                // There is no single policy to identify, so the fixed marker "ALL" is stored
                // directly, without going through ToString.
                e.Data["policyIdentifier"] = "ALL";
                throw;
            }
        }

        public BiRules GetBiRulesContent(BIRulesId biRulesId)
        {
            try
            {
                return logic.GetBiRulesContent(biRulesId);
            }
            catch (Exception e)
            {
                e.Data["biRulesId"] = ToString(biRulesId);
                throw;
            }
        }

        /// <summary>
        /// Gets the factory policy content.
        /// </summary>
        /// <returns>The factory policy content.</returns>
        public DesktopPolicy GetFactoryPolicyContent()
        {
            return logic.GetFactoryPolicyContent();
        }

        #region Restore

        /// <summary>
        /// Create a backup validation result set that includes the status of the specified backups, and the migration compatibility validation results for their associated BI and layers. 
        /// Restore is done on top of the device's CVD - validation also refers to the status of the specified backups
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns></returns>
        public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId)
        {
            try
            {
                return logic.ValidateRestore(containerId);
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                throw;
            }
        }

        /// <summary>
        /// Validate if a backup can be used to upgrade or rollback a CVD, replacing current BI/layer state
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, 
            ContainerId containerId, DomainInfo domainInfo, bool systemOnly)
        {
            try
            {
                // On failure the archive and container are attached, but the domain info and
                // systemOnly are not.
                return logic.ValidateRevert(archiveInfo, containerId, domainInfo, systemOnly);
            }
            catch (Exception e)
            {
                e.Data["archiveInfo"] = ToString(archiveInfo);
                e.Data["containerId"] = ToString(containerId);
                throw;
            }
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier)
        {
            try
            {
                return logic.ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier);
            }
            catch (Exception e)
            {
                e.Data["containerID"] = ToString(containerId);
                e.Data["baseImageIdentifier"] = ToString(baseImageIdentifier);
                throw;
            }
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            try
            {
                return logic.ValidateRebase(containerId, pvdId, biIdentifier, addedAppLayers, removedAppLayers, domainInfo);
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                e.Data["pvdId"] = ToString(pvdId);
                e.Data["biIdentifier"] = ToString(biIdentifier);                
                // ToString<T> on a list returns the list object's own ToString(). A null list
                // gives "null/0".
                e.Data["addedAppLayers"] = ToString(addedAppLayers);
                e.Data["removedAppLayers"] = ToString(removedAppLayers);
                e.Data["domainInfo"] = ToString(domainInfo);
                throw;
            }
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            try
            {
                return logic.ValidateBiLessRebaseUOnly(containerId, pvdId, domainInfo);
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }
        #endregion // Restore

        #region Branch Reflector

        /// <summary>
        /// Enables branch reflector on the given device.
        /// </summary>
        /// <param name="containerIds"> The device identifiers.</param>
        /// <param name="enabled"> The desired enable / disable mode for branch reflector</param>
        public void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled)
        {
            auditEventGenerator.AuditEnableProxy(containerIds, enabled);
            logic.EnableBranchReflector(containerIds, enabled);
        }

        /// <summary>
        /// Enables branch reflector on the given device.
        /// </summary>
        /// <param name="containerIds"> The device identifiers.</param>
        /// <param name="paused"> The desired pause / resume mode for branch reflector</param>
        public void PauseBranchReflector(IList<ContainerId> containerIds, bool paused)
        {
            auditEventGenerator.AuditPauseProxy(containerIds, paused);
            logic.PauseBranchReflector(containerIds, paused);
        }

        /// <summary>
        /// Configures the branch reflector connection to the specified device's local cache.
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="maxConnections">The maximum number of clients simultaneously connecting to the branch reflector.</param>
        /// <param name="cacheSizeInGb">The local cache size in GB.</param>
        /// <param name="subnets">The subnets to work with.</param>        
        public void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive)
        {
            auditEventGenerator.AuditConfigureBranchReflector(containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive);
            // The subnet array and cache drive passed to logic are the same references that were
            // given to the audit.
            logic.ConfigureBranchReflector(containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive);
        }
        #endregion // Branch Reflector

        #region Server Management

        /// <summary>
        /// Sets the maximum number of connections on the servers.
        /// </summary>
        /// <param name="connections">The maximum number of connections allowed</param>
        /// <param name="serverId">The server id. Zero is for all.</param>
        public void SetMaxConnections(int serverId, int connections)
        {
            // A serverId of zero applies to all servers, per the parameter doc; the audit records
            // that zero as given.
            auditEventGenerator.AuditSetMaxConnections(serverId, connections);
            logic.SetMaxConnections(serverId, connections);
        }

        #endregion

        #region Volumes Management

        /// <summary>
        /// Mounts a volume.
        /// </summary>
        /// <param name="name">The volume name.</param>
        /// <param name="path">The volume's path.</param>
        /// <param name="description">The new volume's description.</param>
        public void AddVolume(string name, string path, string description)
        {
            // The public entry point always requires the target volume to be empty. Only the
            // private overload can turn that check off.
            AddVolume(name, path, description, true);
        }

        /// <summary>
        /// Mounts a volume.
        /// </summary>
        /// <param name="name">The volume name.</param>
        /// <param name="path">The volume's path.</param>
        /// <param name="description">The new volume's description.</param>
        /// <param name="validateVolumeIsEmpty">If true - validates that the new volume is empty (the local cache volume should not be empty).</param>
        private void AddVolume(string name, string path, string description, bool validateVolumeIsEmpty)
        {
            auditEventGenerator.AuditAddVolume(name, path);
            // The mounter, the volume table serializer and a new VolumeIdSerializer are supplied
            // on every call, so logic receives fresh collaborators each time. The audit above is
            // written before any of them are created.
            logic.AddVolume(name, path, description, ManagementEnvironment.GetVolumeMounter(),
                            ManagementEnvironment.GetVolumeTableSerializer(), new Ralsalia.Server.Common.Volumes.VolumeIdSerializer(), validateVolumeIsEmpty);
        }

        public IList<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId)
        {
            auditEventGenerator.AuditImportVolume(volumeName, volumePath);
            return logic.ImportVolume(volumeName, volumePath, volumeDesciption, uploadPolicyId);
        }

        /// <summary>
        /// Exports a volume.
        /// </summary>
        /// <param name="volumeId">The volume id.</param>
        public void ExportVolume(int volumeId)
        {
            auditEventGenerator.AuditExportVolume(volumeId);
            logic.ExportVolume(volumeId);
        }

        /// <summary>
        /// Clone layers so that they can be added to a different volume.
        /// </summary>
        /// <param name="volumeId">The id of the volume where the layer copy should be stored</param>
        /// <param name="layers">Specifies the layers to clone</param>
        public TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers)
        {
            auditEventGenerator.AuditCloneLayers(volumeId, layers);
            return logic.CloneLayers(volumeId, layers);
        }

        /// <summary>
        /// Export static user settings.
        /// </summary>
        /// <param name="exportToolIp">Export tool IP.</param>
        /// <param name="exportToolPort">Export tool port.</param>
        /// <returns>TaskInfo of the export task.</returns>
        public TaskInfo ExportSystemSettings(string exportToolIp, int exportToolPort)
        {
            return logic.ExportSystemSettings(exportToolIp, exportToolPort);
        }

        /// <summary>
        /// Import user settings from file.
        /// </summary>
        /// <param name="exportToolIp">Export tool IP.</param>
        /// <param name="exportToolPort">Export tool port.</param>
        /// <returns>TaskInfo of the import task.</returns>
        public TaskInfo ImportSystemSettings(string exportToolIp, int exportToolPort)
        {
            return logic.ImportSystemSettings(exportToolIp, exportToolPort);
        }

        /// <summary>
        /// Updates volume info.
        /// </summary>
        /// <param name="id">The volume id.</param>
        /// <param name="name">The new volume name.</param>
        /// <param name="path">The new volume path.</param>
        /// <param name="description">The new volume description.</param>
        public void UpdateVolumeInfo(int id, string name, string path, string description)
        {
            auditEventGenerator.AuditUpdateVolumeInfo(id, name, path);
            logic.UpdateVolumeInfo(id, name, path, description);
        }

        /// <summary>
        /// Mounts the specified volumes.
        /// </summary>
        /// <param name="volumeIds">The volumes.</param>
        public void MountVolumes(IList<int> volumeIds)
        {
            auditEventGenerator.AuditMountVolumes(volumeIds);
            logic.MountVolumes(volumeIds);
        }

        /// <summary>
        /// Changes the user state of multiple volumes.
        /// </summary>
        /// <param name="volumeIds">The ids of the volumes.</param>
        /// <param name="state">The state to set.</param>
        public void SetVolumeUserState(IList<int> volumeIds, VolumeUserState state)
        {
            auditEventGenerator.AuditChangeVolumeUserState(volumeIds, state);
            logic.SetVolumeUserState(volumeIds, state);
        }

        public IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId)
        {
            return logic.ValidateForceRemoveVolume(volumeId);
        }

        /// <summary>
        /// Removes the specified volumes.
        /// </summary>
        /// <param name="ids">The ids of the volumes to remove.</param>
        public IList<TaskInfo> RemoveVolumes(IList<int> ids)
        {
            IList<TaskInfo> taskInfo = null;
            try
            {
                // RemoveVolumes, ForceRemoveVolume, MoveCvdVolume, the archive and removal
                // methods, and the sysreport and import methods all audit in finally with the task
                // result. A failed call is recorded with a null task and the exception keeps
                // propagating.
                taskInfo = logic.RemoveVolumes(ids, ManagementEnvironment.GetVolumeMounter()).ToTaskInfoList();
                return taskInfo;
            }
            finally
            {
                // The audit receives the task list built above. If logic or the conversion throws,
                // it receives null.
                auditEventGenerator.AuditRemoveVolumes(ids, taskInfo);
            }
        }

        public TaskInfo ForceRemoveVolume(int volumeId)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.ForceRemoveVolume(volumeId, ManagementEnvironment.GetVolumeMounter()).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditForceRemoveVolume(volumeId, taskInfo);
            }
        }

        /// <summary>
        /// Unmounts the specified volumes.
        /// </summary>
        /// <param name="volumeIds">The volumes to unmout.</param>
        public void UnmountVolumes(IList<int> volumeIds)
        {
            auditEventGenerator.AuditUnmountVolumes(volumeIds);
            // false is the normal unmount. ForceUnmountVolumes passes true and is audited under
            // the same AuditUnmountVolumes call.
            logic.UnmountVolumes(volumeIds, false);
        }

        /// <summary>
        /// Force unmounts the specified volumes.
        /// </summary>
        /// <param name="volumeIds">The volumes to unmount.</param>
        public void ForceUnmountVolumes(IList<int> volumeIds)
        {
            auditEventGenerator.AuditUnmountVolumes(volumeIds);
            logic.UnmountVolumes(volumeIds, true);
        }

        #endregion

        #region Server Status Management

        /// <summary>
        /// Starts/Stops the specific server nodes.
        /// </summary>
        /// <param name="serverIds">The server ids.</param>
        /// <param name="start">Whether to start or to stop.</param>
        public void StartStopServer(IList<int> serverIds, bool start)
        {
            auditEventGenerator.AuditStartStopServers(serverIds, start);
            logic.StartStopServer(serverIds, start);
        }

        /// <summary>
        /// Removes the specified servers.
        /// </summary>
        /// <param name="serverIds"></param>
        public void RemoveServers(IList<int> serverIds)
        {
            auditEventGenerator.AuditRemoveServers(serverIds);
            logic.RemoveServers(serverIds);
        }

		public void RemoveGatewayServers(IList<int> gatewayServerIds)
		{
			auditEventGenerator.AuditRemoveEdgeServers(gatewayServerIds);
			logic.RemoveGatewayServers(gatewayServerIds);
		}

		public void UpdateGatewayStatus(GatewayServerNode node)
		{
			logic.UpdateGatewayStatus(node);
		}

		public bool ConfigureGatewayServer(GatewayServerNode updatedNode, out string message)
		{
			auditEventGenerator.AuditModifyEdgeServerConfiguration(updatedNode);
			// message is an out parameter filled by logic. The audit is written before logic
			// reports success through the bool result.
			return logic.ConfigureGatewayServer(updatedNode, out message);
		}
        #endregion

        #region Configuration Management

        /// <summary>
        /// Gets a configuration parameter value.
        /// </summary>
        /// <param name="key">The parameter key.</param>
        /// <returns>The parameter value, or null if no such parameter exists.</returns>
        public string GetConfigParam(string key)
        {
            try
            {
                // The documented result for an unknown key is null. Exceptions carry the key, and
                // a null key shows as "null/0".
                return logic.GetConfigParam(key);
            }
            catch (Exception e)
            {
                e.Data["key"] = ToString(key);
                throw;
            }
        }

        /// <summary>
        /// Gets all configuration parameters.
        /// </summary>
        /// <returns>Configuration parameters.</returns>
        public Dictionary<string, string> GetConfigParams()
        {
            return logic.GetConfigParams();
        }

        /// <summary>
        /// Gets configuration parameter group by a specific group name.
        /// </summary>
        /// <param name="group">The parameter group name.</param>
        /// <returns>Configuration parameter group.</returns>
        public Dictionary<string, string> GetConfigParamsByGroup(string group)
        {
            return logic.GetConfigParamsByGroup(group);
        }

        /// <summary>
        /// Sets configuration parameters.
        /// </summary>
        /// <param name="configParams">Configuration parameters.</param>
        /// <returns>Whether the action succeded.</returns>
        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
        {
            auditEventGenerator.AuditSetConfigParams(configParams);
            // The whole dictionary is audited before logic validates it. Parameters that logic
            // later rejects still appear in the audit.
            return logic.SetConfigParams(configParams);
        }

        #endregion

        #region domain management

        /// <summary>
        /// Validate given domain credentials
        /// </summary>
        /// <param name="user">The dwomain user name.</param>
        /// <param name="password">The password for the domain user.</param>
        /// <returns></returns>
        public IList<ValidationProblem> ValidateDomainCredentials(string user, string password)
        {
            return logic.ValidateDomainCredentials(user, password);
        }

        /// <summary>
        /// Lists the enties found in the work queue.
        /// </summary>
        /// <returns>The simplified work queue entries</returns>
        public IList<WorkQueueEntityInfo> ListWorkQueueEntities()
        {
            return logic.ListWorkQueue().ToWorkQueueEnityInfo();
        }

        /// <summary>
        /// Lists the requested AD data
        /// </summary>
        /// <returns></returns>
        public AdData ListAdData()
        {
            return logic.ListAdData();
        }

        /// <summary>
        /// Lists the AD groups to which the given device belongs.
        /// </summary>
        /// <param name="containerId">The id of the device</param>
        /// <returns>AD groups list</returns>
        public IList<AdGroupInfo> ListAdGroups(ContainerId containerId)
        {
            try
            {
                return logic.ListDeviceAdGroups(containerId).ToAdGroupsInfo();
            }
            catch (Exception e)
            {
                e.Data["containerId"] = ToString(containerId);
                throw;
            }
        }

        /// <summary>
        /// Moves a CVD to a different Volume.
        /// </summary>
        /// <param name="pvds">The CVDs</param>
        /// <param name="volumeId">The destination volumeId</param>
        /// <returns>The new TaskInfo</returns>
        public TaskInfo MoveCvdVolume(IList<PvdId> pvds, int volumeId)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.MoveCvdVolume(pvds, volumeId).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditMoveCvdVolume(pvds, volumeId, taskInfo);
            }
        }

		public TaskInfo ArchiveCvd(IList<PvdId> cvdIds)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.ArchiveCvd(cvdIds).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditArchiveCvd(cvdIds, taskInfo);
            }
        }

        public TaskInfo ArchiveReferenceCvd(IList<PvdId> cvdIds)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.ArchiveReferenceCvd(cvdIds).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditArchiveCvd(cvdIds, taskInfo);
            }
        }

        public TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier)
        {
            PvdId pvdId = null;
            try
            {
                // pvdId is an out argument. If logic throws, the audit sees whatever logic had
                // assigned before failing, which is null if it assigned nothing.
                return logic.CreateReferenceCvdFromBi(baseImageIdentifier, containerId, policyIdentifier, out pvdId).ToTaskInfo();
            }
            finally
            {
                // The audit runs after logic, so it can carry the new reference cvd id. The
                // fixed-order methods elsewhere in this class audit before logic and cannot do
                // that.
                auditEventGenerator.AuditCreateReferenceCvdFromBi(baseImageIdentifier, containerId, pvdId, policyIdentifier);
            }
        }

        /// <summary>
        /// Gets payload content info.
        /// </summary>
        /// <param name="data">The content.</param>
        /// <returns></returns>
        public LicenseInfo GetLicenseContent(byte[] data)
        {
            return logic.GetLicenseContent(data);
        }

	    public LicenseInfo GetSerialContent(string serial)
        {
            return logic.GetSerialContent(serial);
        }

        public LicenseInfo GetLicenseInfo()
        {
            return logic.GetLicenseInfo();
        }

        /// <summary>
        /// Lists highest application packages per connected device        
        /// </summary>
        /// <param name="deviceId">The id of the device</param>
        /// <returns>The highest version for each application package, for each base image the deviceId is previously assigned to (0,1 or more BIs), 
        /// sorted by application package name and matching BI name/version sorted by application name</returns>
        public IList<BaseImageInfo> ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId)
        {
            return logic.ListHighestVersionLayerPerBiidUsingUpgradeCodesFromDevice(deviceId);
        }


        #endregion

        /// <summary>
        /// Removes the specified policies.
        /// </summary>
        /// <param name="policyIdentifiers"></param>
        public void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers)
        {
            auditEventGenerator.AuditRemovePolicies(policyIdentifiers);
            logic.RemovePolicies(policyIdentifiers);
        }


        #region Web Reporting Functions

        /// <summary>
        /// Returns the AppSavings.rpt body
        /// </summary>
        /// <returns></returns>
        public string GetNetworkSavingsReport()
        {
            return logic.GetNetworkSavingsReport();
        }

        /// <summary>
        /// Returns an XML string representation of the common server config file.
        /// </summary>
        /// <returns></returns>
        public string GetCommonServerConfig()
        {
            return logic.GetCommonServerConfig();
        }

        /// <summary>
        /// Returns an XML string representation of the bandwidth limting report.
        /// </summary>
        /// <returns></returns>
        public string GetBandwidthLimitingConfig()
        {
             return logic.GetBandwidthLimitingConfig();
        }

        #endregion //Web Reporting


        #region App Security

        /// <summary>
        /// Gets a list of roles.
        /// </summary>
        /// <param name="loadPermissions">Whether to load permissions in the DTOs.</param>
        public IList<RoleInfo> ListRoles(bool loadPermissions)
        {
            try
            {
                IList<Role> roles = logic.ListRoles(loadPermissions);
                return roles.ToRoleInfoList(loadPermissions);
            }
            catch (Exception e)
            {
                // false is stored as "null/0" and true as "True", following ToString<T>.
                e.Data["loadPermissions"] = ToString(loadPermissions);
                throw;
            }
        }

        /// <summary>
        /// Adds a new role.
        /// </summary>
        /// <param name="name">The role name.</param>
        /// <param name="description">The role's description.</param>
        /// <returns>The new role's id.</returns>
        public RoleId AddRole(string name, string description)
        {
            auditEventGenerator.AuditAddRole(name);
            return logic.AddRole(name, description);
        }

        /// <summary>
        /// Removes the given role.
        /// </summary>
        /// <param name="roleId">The role id.</param>
        /// <returns>Whether the role was removed.</returns>
        public bool RemoveRole(RoleId roleId)
        {
            auditEventGenerator.AuditRemoveRole(roleId);
            return logic.RemoveRole(roleId);
        }

        /// <summary>
        /// Updates the role with the given info.
        /// </summary>
        /// <param name="roleId">The role id.</param>
        /// <param name="name">The new role name.</param>
        /// <param name="description">The new role description.</param>
        public void UpdateRoleInfo(RoleId roleId, string name, string description)
        {
            auditEventGenerator.AuditUpdateRoleInfo(roleId, name);
            logic.UpdateRoleInfo(roleId, name, description);
        }

        /// <summary>
        /// Sets permission in / out of the given role.
        /// </summary>
        /// <param name="roleId">The role id.</param>
        /// <param name="permissions">The permissions.</param>
        /// <returns>Whether the changes been made successfully</returns>
        public bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions)
        {
            auditEventGenerator.AuditSetRolePermissions(roleId);
            return logic.SetRolePermissions(roleId, permissions);
        }

        /// <summary>
        /// Adds a new group of users to the system.
        /// </summary>
        /// <param name="name">The group name.</param>
        /// <param name="roleId">The role id.</param>
        /// <returns>The group id.</returns>
        public GroupId AddGroup(string name, RoleId roleId)
        {
            auditEventGenerator.AuditAddGroup(name, roleId);
            return logic.AddGroup(name, roleId);
        }

        /// <summary>
        /// Removes the given group.
        /// </summary>
        /// <param name="groupIds">The group identifiers.</param>
        /// <returns>True if the groups are removed, false otherwise.</returns>
        public bool RemoveGroups(IList<GroupId> groupIds)
        {
            auditEventGenerator.AuditRemoveGroups(groupIds);
            return logic.RemoveGroups(groupIds);
        }

        /// <summary>
        /// Removes the given pvds.
        /// </summary>
        /// <param name="pvdIds">The pvd ids.</param>
        public IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds)
        {
            IList<TaskInfo> taskInfo = null;
            try
            {
                taskInfo = logic.RemoveCvds(pvdIds).ToTaskInfoList();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditRemoveCvds(pvdIds, taskInfo);
            }
        }

		/// <summary>
		/// Removes the given  reference pvds.
		/// </summary>
		/// <param name="pvdIds">The reference pvds ids.</param>
		public IList<TaskInfo> RemoveReferencePvds(IList<PvdId> pvdIds)
        {
            IList<TaskInfo> taskInfo = null;
            try
            {
                taskInfo = logic.RemoveReferenceCvds(pvdIds).ToTaskInfoList();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditRemoveCvds(pvdIds, taskInfo);
            }
        }

		#endregion //App Security

		#region Monitoring

		/// <summary>
        /// Acknowledge event.
        /// Shows as old event bat in op center
        /// </summary>
        /// <param name="ids">id of the event</param>
        /// <param name="ack">whether event already Acknowledge</param>
        public void AckEvents(IList<EventId> ids, bool ack)
        {
            try
            {
                logic.AckEvents(ids, ack);
            }
            catch (Exception e)
            {
                // Only the ack flag is attached; the event ids are not.
                e.Data["ack"] = ToString(ack);
                throw;
            }
        }

		/// <summary>
        /// Counts how many Pvds still use its Bi.
        /// </summary>
        /// <param name="baseImageId">the id of the relevant Bi.</param>
        /// <returns>How many Pvds use the Bi.</returns>
        public int CountBaseImagePvds(int baseImageId)
        {
            try
            {
                return logic.CountBaseImagePvds(baseImageId);
            }
            catch (Exception e)
            {
                e.Data["baseImageId"] = ToString(baseImageId);
                throw;
            }
        }
		#endregion
		
		#region Log

		/// <summary>
        /// Set the log file level
        /// </summary>
        /// <param name="level">Level</param>
        public void SetLogLevel(string level)
        {
            try
            {
                logic.SetLogLevel(level);
            }
            catch (Exception e)
            {
                e.Data["level"] = ToString(level);
                throw;
            }
        }

		/// <summary>
		/// Updates log parameters.
		/// </summary>
		public void UpdateLogParameters()
        {
            auditEventGenerator.AuditUpdateLogParameters();
            logic.UpdateLogParameters();
        }

		#endregion

		#region Dumps

		/// <summary>
		/// Dumps server's info (w3wp threads and queues).
		/// </summary>
        /// <param name="dumpArgs">The args to dump.</param>
        public void DumpServerInfo(string dumpArgs)
        {
            try
            {
                logic.DumpServerInfo(dumpArgs);
            }
            catch (Exception e)
            {
                e.Data["dumpArgs"] = ToString(dumpArgs);
                throw;
            }
        }

		#endregion

		#region Communication layer

		/// <summary>
		/// Sets servers SSL transport.
		/// </summary>
		/// <param name="serverId">The server's ID.</param>
		/// <param name="useSslTransport">Whether to use SSL.</param>
		/// <param name="serverBindPort">The port at the server. must be 0 for client.</param>
		/// <param name="findCertificateBySubjectName">The subject's name of the chosen server certificate; or null for chosing the first.</param>
		/// <param name="findCertificateByIssuerName">The certificate issuer for the client to validate the servere's certificate; or null for chosing the first.</param>
		public void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName)
        {
            // The audit receives the same five SSL values as logic, in the same order.
            auditEventGenerator.AuditSetSSLParameters(serverId, useSslTransport, serverBindPort, findCertificateBySubjectName, findCertificateByIssuerName);
            logic.SetSslParameters(serverId, useSslTransport, serverBindPort, findCertificateBySubjectName, findCertificateByIssuerName);
        }

        #endregion // Communication layer

        #region DashBoard

        /// <summary>
        /// DahsBoard service. 
        /// </summary>
        /// <returns> Statistics DTO</returns>
        public DashBoardInfo DashboardStats()
        {
            return logic.DashboardStats();
        }

        #endregion

        #region Collection Functions

        /// <summary>
        /// Adds a new Collection to the database.
        /// </summary>
        /// <returns>The Collection id.</returns>
        public CollectionId AddCollection(string name, string description, FilterExpression filter)
        {
            auditEventGenerator.AuditAddCollection(name);
            return logic.AddCollection(name, description, filter);
        }

		/// <summary>
		/// Updates the collection's info and filters.
		/// </summary>
		public void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression)
        {
            auditEventGenerator.AuditUpdateCollectionInfo(id, name);
            logic.UpdateCollectionInfo(id, name, description, filterExpression);
        }

        /// <summary>
        /// Adds a PVD to a col.
        /// </summary>
        /// <param name="collectionId">The col to add the PVD to.</param>
        /// <param name="pvds">The PVD to be added.</param>        
        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            auditEventGenerator.AuditAddCvdsToCollection(collectionId, pvds);
            logic.AddCvdsToCollection(collectionId, pvds);
        }

        /// <summary>
        /// Removes a PVD from a col.
        /// </summary>
        /// <param name="collectionId">The col to remove the PVD from.</param>
        /// <param name="pvds">The PVD to be removed.</param>        
        public void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            auditEventGenerator.AuditRemoveCvdsFromCollection(collectionId, pvds);
            logic.RemoveCvdsFromCollection(collectionId, pvds);
        }

        /// <summary>
        /// Removes the specified collection from the database.
        /// </summary>
        /// <param name="collectionId">Collection to be removed.</param>
        /// <returns>Whether the collection was removed successfully</returns>
        public bool RemoveCollection(CollectionId collectionId)
        {
            auditEventGenerator.AuditRemoveCollection(collectionId);
            return logic.RemoveCollection(collectionId);
        }

        /// <summary>
        /// Retrieves all the managed Collections
        /// </summary>
        /// <returns>The Collections inforations list</returns>
        public IList<CollectionInfo> ListAllCollections()
        {
            return logic.ListAllCollections().ToCollectionInfoList();
        }

        /// <summary>
        /// Retrieves all the collections the given device belongs to.
        /// </summary>
        /// <param name="pvdId">The id of the managed device</param>
        /// <returns>The Collections inforations list</returns>
        public IList<CollectionInfo> ListCvdStaticCollections(PvdId pvdId)
        {
            try
            {
                return logic.ListCvdStaticCollections(pvdId).ToCollectionInfoList();
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        /// <summary>
        /// Gets a page of collections
        /// </summary>        
		public QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties)
        {
            return logic.NextCollections(pageProperties).ToCollectionInfoQueryPage();
        }
        /// <summary>
        /// Gets a page of collections with element count.
        /// </summary>        
        public QueryPage<CollectionInfo> NextCollectionsWithCount(PageProperties pageProperties)
        {
            return logic.NextCollectionsWithCount(pageProperties).ToCollectionInfoQueryPage();
        }

        /// <summary>
        /// Gets a list of collections based on the corresponding CollectionIds
        /// </summary>
        public IList<CollectionInfo> GetCollections(IList<CollectionId> ids)
        {
            return logic.GetCollections(ids).ToCollectionInfoList();
        }

        /// <summary>
        /// Gets a list of collections with CVD count based on the corresponding CollectionIds
        /// </summary>
        public IList<CollectionInfo> GetCollectionsWithCount(IList<CollectionId> ids)
        {
            return logic.GetCollectionsWithCount(ids).ToCollectionInfoList();
        }

        /// <summary>
        /// Lays down the device's current layer above its BI.
        /// </summary>
        /// <param name="pvdId">The device's id</param>
        /// <param name="name">The layer's name (null for default)</param>
        /// <param name="description">The layer's description (null for default)</param>
        /// <param name="version">The layer's version (null for default)</param>
        /// <param name="layerType">The type of the created layer</param>
        /// <param name="licenseKeys">License Keys to store against layer. May be empty list.</param>
        /// <returns>The app layer's id</returns>
        public TaskInfo CaptureLayer(PvdId pvdId, int? biId, string name, string description,
            ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.CaptureLayer(pvdId, biId, name, description, version, layerType, licenseKeys).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                // The name, cvd, BI id, version and layer type are audited, but the license keys
                // are not.
                auditEventGenerator.AuditCaptureLayer(name, pvdId, biId, version, layerType, taskInfo);
            }
        }

        /// <summary>
        /// Gets a base image by name and version
        /// </summary>
        /// <param name="name">The name of the requested base image</param>
        /// <param name="version">The version of the requested base image</param>
        /// <returns></returns>
        public BaseImageInfo GetBaseImage(string name, ImageVersion version)
        {
            try
            {
                return logic.GetBaseImage(name, version).ToBaseImageInfo();
            }
            catch (Exception e)
            {
                e.Data["name"] = ToString(name);
                e.Data["version"] = ToString(version);
                throw;
            }
        }

        #endregion // Col Functions

        #region Filter Functions

        /// <summary>
        /// Gets a page of cvds from a given collection
        /// </summary>
        /// <param name="collectionId">The collection id</param>
        /// <param name="pageProperties"> </param>
        /// <returns></returns>
        public QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties)
        {
            // The page is translated with serverStorage passed in, outside any RunQuery callback.
            return Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextCollectionCvds(collectionId, pageProperties));
        }

        /// <summary>
        /// Gets a page of cvds from given baseimage id
        /// </summary>
        /// <param name="biId">The BI id</param>
        /// <param name="layerStatus">Filter CVDs by layer staus</param>
        /// <param name="isBaseImage">Filter CVDs by Base Image or Application Layer</param>
        /// <returns></returns>
        public QueryPage<ManagementCvdInfo> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage)
        {
            return Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextBiImageCvds(pageProperties, biId, layerStatus, isBaseImage));
        }

        /// <summary>
        /// Gets a page of cvd Ids from a given collection
        /// </summary>
        /// <param name="collectionId"></param>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties)
        {
            // The same logic query as NextCollectionCvds, but only the ids are kept in the
            // returned page.
            return logic.NextCollectionCvds(collectionId, pageProperties).ToManagementPvdidQueryPage();
        }

        /// <summary>
        /// Counts an elements number for the given collection
        /// </summary>
        /// <param name="collectionId"></param>
        /// <returns></returns>
        public int CountCollectionElements(CollectionId collectionId)
        {
            try
            {
                return logic.CountCollectionElements(collectionId);
            }
            catch (Exception e)
            {
                e.Data["collectionId"] = ToString(collectionId);
                throw;
            }
        }


        #endregion // Filter Functions

        /// <summary>
        /// Assigns or unassigns as collection Policy.
        /// </summary>
        /// <param name="collectionId">The Collection Identifier</param>
        /// <param name="policyIdentifier">Policy Identifier</param>
        public bool AssignCollectionPolicy(CollectionId collectionId,  PolicyIdentifier policyIdentifier)
        {
            auditEventGenerator.AuditAssignPolicyToCollection(collectionId, policyIdentifier);
            // Always returns true when logic returns. A failure shows up only as an exception,
            // never as false.
            logic.AssignCollectionPolicy(collectionId, policyIdentifier);
            // The constant result lets callers treat any normal return as success.
            return true;
        }

        /// <summary>
        /// Upgrades (or downgrades) a policy.
        /// </summary>
        /// <param name="policyIdentifier">The policy identifier. (backwards compatibility with desktop pre V3.0 [uses empty layer])</param>
        public void UpgradePolicy(PolicyIdentifier policyIdentifier)
        {
            auditEventGenerator.AuditUpgradePolicy(policyIdentifier);
            logic.UpgradePolicy(policyIdentifier);
        }

        /// <summary>
        /// Upgrades (or downgrades) a policy to current version plus i - includes Reference Cvd.
        /// </summary>
        /// <param name="policyIdentifier">The policy identifier (backwards compatibility with desktop pre V3.0 [uses empty layer])</param>
        public void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier)
        {
            auditEventGenerator.AuditUpgradePolicy(policyIdentifier);
            logic.UpgradePolicyIncludeReference(policyIdentifier);
        }

        /// <summary>
        /// Gets a BI versions up to (including) the specified version.
        /// Ordered descending.
        /// </summary>
        /// <param name="biId">The BI id</param>
        /// <param name="maxVersion">The maximal version to fetch</param>
        /// <returns>A list of BiInfo</returns>
        public IList<BaseImageInfo> GetBiVersions(int biId, ImageVersion maxVersion)
        {
            try
            {
                return logic.GetBiVersions(biId, maxVersion).ToBiInfoList();
            }
            catch (Exception e)
            {
                e.Data["biId"] = ToString(biId);
                e.Data["maxVersion"] = ToString(maxVersion);
                throw;
            }

        }

        /// <summary>
        /// Gets all BI versions with a specified name.
        /// </summary>
        /// <param name="name">The BI name</param>
        /// <returns>A list of BiInfo</returns>
        public IList<BaseImageInfo> GetBiVersionsByName(string name)
        {
            try
            {
                return logic.GetBiVersionsByName(name).ToBiInfoList();
            }
            catch (Exception e)
            {
                e.Data["name"] = ToString(name);
                throw;
            }
        }

        /// <summary>
        /// Changes a cvd's collections by appen/remove it from the relevant list
        /// </summary>
        /// <param name="pvdId">The cvd to change</param>
        /// <param name="collectionsRemovedFrom"> The collections that the cvd should be removed from</param>
        /// <param name="collectionsAddedTo">The collections that the cvd should be added to</param>
        public bool ChangeCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo)
        {
            // The audit records both collection lists before logic applies either of them.
            auditEventGenerator.AuditChangeCvdCollections(pvdId, collectionsRemovedFrom, collectionsAddedTo);
            return logic.ChangeCollections(pvdId, collectionsRemovedFrom, collectionsAddedTo);
        }

        /// <summary>
        /// Cancel download by removing pending tasks, data for all layer within this base image including the temporary data ,
        /// change the cvd status from download mode
        /// </summary>
        /// <param name="pvdIdList"> The cvd to change</param>        
        public void CancelPendingLayers(IList<PvdId> pvdIdList)
        {
            auditEventGenerator.AuditCancelBiDownload(pvdIdList);
            logic.CancelPendingLayers(pvdIdList);
        }

        /// <summary>
        /// Gets a page of assignments .
        /// </summary>
        /// <returns></returns>
        public QueryPage<AssignmentInfo> NextAssignments(PageProperties pageProperties)
        {
            // The assignment page is fetched and converted inside one RunQuery callback, so the
            // conversion runs while the session is open.
            return serverStorage.RunQuery(s => logic.NextAssignments(pageProperties).ToAssignmentInfoQueryPage());
        }
        /// <summary>
        /// Gets a page of assignments related only to specific collection based on pegeProperties
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <param name="collectionId"></param>
        public QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties pageProperties, int collectionId)
        {
            return serverStorage.RunQuery(s => logic.NextCollectionAssignments(pageProperties, collectionId).ToAssignmentInfoQueryPage());
        }
        /// <summary>
        /// Queries CVD/collection asignments
        /// </summary>
        public QueryPage<AssignmentInfo> GetAssignmentsPageOf(PageProperties pageProperties, long id)
        {
            return serverStorage.RunQuery(s => logic.GetAssignmentsPageOf(pageProperties, id).ToAssignmentInfoQueryPage());
        }

        public IList<AssignmentInfo> GetAssignments(IList<long> assignmentIds)
        {
            return serverStorage.RunQuery(s => logic.GetAssignments(assignmentIds).ToAssignmentInfoList());
        }


        /// <summary>
        /// Get a subset of Pvds for provided BI and paging information
        /// </summary>
        /// <param name="baseImageIdentifier">The BI identifier.</param>
        public QueryPage<PvdId> NextBiPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => logic.NextBiPreviousVersionCvds(baseImageIdentifier, pageProperties).ToManagementPvdidQueryPage());
        }
        /// <summary>
        /// Get a subset of Pvds for provided BI and paging information
        /// </summary>
        /// <param name="baseImageIdentifier">The BI identifier.</param>
        public QueryPage<PvdId> NextBiPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => logic.NextBiPreviousVersionReferenceCvds(baseImageIdentifier, pageProperties).ToManagementPvdidQueryPage());
        }
        /// <summary>
        /// Enforce the assigned BI and all the assigned app layers of the given devices,
        /// meaning revert base image and app layer files to their current versions
        /// </summary>
        /// <param name="ids">The ids of the files that enforce layers can be run on.</param>
        /// <param name="blocked">The ids of busy pvds that can not be assigned.</param>
        /// <param name="mCleanup">Enforce mapping cleanup</param>
        /// <param name="reference">True if this is reference cvd assignment, false if this is device assignment</param>
        /// <returns>The id of the enforce layers task.</returns>
        private static TaskInfo EnforceAllLayers(IList<PvdId> ids, IList<PvdId> blocked, bool mCleanup, bool reference)
        {
            auditEventGenerator.AuditEnforceBi(ids, mCleanup);
            // blocked is normalised to an empty list as in AssignBi. The audit records only ids
            // and mCleanup, not whether this was a reference run.
            return logic.EnforceAllLayers(ids, blocked ?? new List<PvdId>(), mCleanup, reference).ToTaskInfo();
        }

        /// <summary>
        /// Enforce the assigned BI and all the assigned app layers of the given devices,
        /// meaning revert base image and app layer files to their current versions
        /// </summary>
        /// <param name="ids">The ids of the files that enforce layers can be run on.</param>
        /// <param name="blocked">The ids of busy pvds that can not be assigned.</param>
        /// <param name="mCleanup">Enforce mapping cleanup</param>
        /// <returns>The id of the enforce layers task.</returns>
        public TaskInfo EnforceAllLayers(IList<PvdId> ids, IList<PvdId> blocked, bool mCleanup)
        {
            // The fourth argument false selects the device path. The four-argument private
            // overload is static, so this call never recurses into itself.
            return EnforceAllLayers(ids, blocked, mCleanup, false);
        }

        /// <summary>
        /// Enforce the assigned BI only of the given reference CVD, meaning revert base image files to their current versions
        /// </summary>
        /// <param name="ids">The ids of the files that enforce layers can be run on.</param>
        /// <param name="blocked">The ids of busy pvds that can not be assigned.</param>
        /// <returns>The id of the enforce layers task.</returns>
        public TaskInfo EnforceBaseImageToReference(IList<PvdId> ids, bool mCleanup, IList<PvdId> blocked)
        {
            // The public parameter order here is (ids, mCleanup, blocked), while EnforceAllLayers
            // uses (ids, blocked, mCleanup). This line reorders them before calling the shared
            // body.
            return EnforceAllLayers(ids, blocked, mCleanup, true);
        }

        /// <summary>
        /// Gets the server version.
        /// </summary>
        /// <returns>The version.</returns>
        public Version GetServerVersion()
        {
            return logic.GetServerVersion();
        }

#region UI Support
        /// <summary>
        /// Returns the machine inventory for the given CVD
        /// </summary>
        public MachineInventory GetCvdMachineInventory(PvdId pvdId)
        {
            try
            {
                return logic.GetCvdMachineInventory(pvdId);
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        /// <summary>
        /// Returns the machine inventory for the given BI
        /// </summary>
        public MachineInventory GetBiMachineInventory(ImageIdentifier biId)
        {
            try
            {
                return logic.GetBiMachineInventory(biId);
            }
            catch (Exception e)
            {
                e.Data["biId"] = ToString(biId);
                throw;
            }
        }

        /// <summary>
        /// Generates a report of the program files (in CSV format).
        /// </summary>
        ///<param name="cvdIds">Ids of cvds to scan, null if none.</param>
        ///<param name="collectionIds">Ids of cvds in collections to scan, null if none.</param>
        public byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return logic.CvdProgramFileInventoryReport(cvdIds, collectionIds);
        }

        /// <summary>
        /// Gets a list of program files original information.
        /// </summary>
        /// <param name="biId">Bi id and version.</param>
        /// <param name="addedAppLayers">App layers added.</param>
        /// <param name="removedAppLayers">App layers removed.</param>
        /// <param name="cvdIds">Ids of cvds to scan, null if none.</param>
        ///<param name="collectionIds">Ids of cvds in collections to scan, null if none.</param>
        /// <param name="enforce">Whether the app layers should be enfored</param>
        /// <param name="mCleanup">Whether the orphaned mapping should be deleted</param>
        /// <param name="plain">Generate a plain text file instead of a ZIP archive</param>
        /// <returns>The list of files.</returns>
        public byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
            IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain)
        {
            try
            {
                return logic.ProgramFileCvdDiff(biId, addedAppLayers, removedAppLayers, cvdIds, collectionIds, enforce, mCleanup, plain);
            }
            catch (Exception e)
            {
                e.Data["biId"] = ToString(biId);
                throw;
            }

        }

        /// <summary>
        /// Gets a list of program files original information.
        /// </summary>
        /// <param name="biId">Bi id and version.</param>
        /// <param name="addedAppLayers">App layers added.</param>
        /// <param name="removedAppLayers">App layers removed.</param>
        /// <param name="deviceIds">Ids of cvds to scan, null if none.</param>
        /// <returns>The list of files.</returns>
        public byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
            IList<ContainerId> deviceIds)
        {
            try
            {
                return logic.ProgramFileDeviceDiff(biId, addedAppLayers, removedAppLayers, deviceIds);
            }
            catch (Exception e)
            {
                e.Data["biId"] = ToString(biId);
                throw;
            }
        }

        /// <summary>
        /// Gets a report of added and removed files between base images.
        /// </summary>
        /// <param name="biId">Current version</param>
        /// <param name="biIds">Other versions</param>
        /// <returns>A zip of reports</returns>
        public byte[] ProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            try
            {
                return logic.ProgramFileBiDiff(biId, biIds);
            }
            catch (Exception e)
            {
                e.Data["biId"] = ToString(biId);
                throw;
            }
        }

        /// <summary>
        /// Gets a plain text report of added and removed files between base images.
        /// </summary>
        /// <param name="biId">Current version</param>
        /// <param name="biIds">Other versions</param>
        /// <returns>A byte-array with the file (use File.WriteBytes(file, report)</returns>
        public byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            try
            {
                return logic.PlainProgramFileBiDiff(biId, biIds);
            }
            catch (Exception e)
            {
                e.Data["biId"] = ToString(biId);
                throw;
            }
        }

        /// <summary>
        /// Lists the archives of the CVD.
        /// This method does not require a credentials.
        /// </summary>
        /// <param name="pvdId">The CVD to get archives for</param>
        public IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId)
        {
            try
            {
                return logic.GetCvdArchives(pvdId);
            }
            catch (Exception e)
            {
                e.Data["pvdId"] = ToString(pvdId);
                throw;
            }
        }

        /// <summary>
        /// Revert a CVD to an archive. Overwrite the CVD with the archive contents.
        /// </summary>
        /// <param name="pvdId">The CVD id.</param>
        /// <param name="archiveInfo">The archive info with that indcates on the archive.</param>
        /// <param name="domainInfo">The domain info to use that the CVD will belong to; or null if none.</param>
        /// <param name="systemOnly">Revert system files only.</param>
        /// <param name="allowDecrypted"> Allow decrypted</param>
        /// <returns>The taskId</returns>
        public TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted)
        {
            TaskInfo taskInfo = null;
           try
            {
                // allowDecrypted is not passed to logic; it reaches only the audit record below.
                taskInfo = logic.RevertCvd(pvdId, archiveInfo, domainInfo, systemOnly).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditRevertCvd(pvdId, archiveInfo, domainInfo, systemOnly, allowDecrypted, taskInfo);
            }
        }

#endregion

        /// <summary>
        /// Restarts containers.
        /// </summary>
        /// <param name="containerIds">Container Ids.</param>
        public void RestartContainers(IList<ContainerId> containerIds)
        {
            auditEventGenerator.AuditRestartContainers(containerIds);
            logic.RestartContainers(containerIds);
        }

        /// <summary>
        /// Restarts all containers in a collection.
        /// </summary>
        /// <param name="collectionIds">Collection Ids.</param>
        public void RestartCollection(IList<CollectionId> collectionIds)
        {
            auditEventGenerator.AuditRestartCollection(collectionIds);
            logic.RestartCollection(collectionIds);
        }

        #region Reports

        /// <summary>
        /// Gets a full report content according to the specified type.
        /// <param name="reportId">The report id.</param>
        /// <param name="reportFormat">The report format.</param>
        /// <returns>The report content.</returns>
        /// </summary>
        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
        {
            try
            {
                return logic.GetReportContent(reportId, reportFormat);
            }
            catch (Exception e)
            {
                e.Data["reportId"] = ToString(reportId);
                e.Data["reportFormat"] = ToString(reportFormat);
                throw;
            }
        }

        /// <summary>
        /// Gets a report content by format.
        /// <param name="reportId">The report id.</param>
        /// <returns>The report data by format consists of report content and content type.</returns>
        /// </summary>
        public ReportData GetReportData(ReportId reportId)
        {
            try
            {
                return logic.GetReportData(reportId);
            }
            catch (Exception e)
            {
                e.Data["reportId"] = ToString(reportId);
                throw;
            }
        }

        /// <summary>
        /// Generates a new module report.
        /// </summary>
        /// <param name="name">The report name.</param>        
        /// <returns>Report id or null if error</returns>
        public ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers,
          IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            // Module, hardware and storage reports are audited with a null entity id. Only the CVD
            // integrity reports pass cvdId.Id.
            auditEventGenerator.AuditReportGeneration(ReportType.BIUpdateDryRunModuleLevel, name, null);
            return logic.GenerateModuleReport(name, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, pvdIds, collectionIds);
        }

        /// <summary>
        /// Generates a new device hardware report.
        /// </summary>
        /// <param name="reportName">The report name.</param>        
        /// <returns>Report id or null if error</returns>
        public ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            auditEventGenerator.AuditReportGeneration(ReportType.DeviceHardwareReport, reportName, null);
            return logic.GenerateDeviceHardwareReport(reportName, pvdIds, collectionIds);
        }

        /// <summary>
        /// Generates a server storage report.
        /// </summary>
        /// <param name="name">The report name.</param>
        /// <param name="volumeIds">The list of volume ids to query. Null of none.</param>
        /// <returns>Report id</returns>
        public ReportId GenerateServerStorageReport(string name, IList<int> volumeIds)
        {
            auditEventGenerator.AuditReportGeneration(ReportType.StorageReport, name, null);
            return logic.GenerateServerStorageReport(name, volumeIds);
        }

        /// <summary>
        /// Generates a report of the program files (in CSV format).
        /// </summary>
        ///<param name="reportName">Report name</param>
        ///<param name="cvdIds">Ids of cvds to scan, null if none.</param>
        ///<param name="collectionIds">Ids of cvds in collections to scan, null if none.</param>
        /// <returns>Report id</returns>
        public ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers,
            IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            auditEventGenerator.AuditReportGeneration(ReportType.StorageReport, reportName, null);
            return logic.GenerateProgramFileCvdDiffReport(reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds);
        }

        /// <summary>
        /// Generates a CVD overlay fs integrity report.
        /// </summary>
        /// <returns>The report id.</returns>
        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode)
        {
            // cvdId.Id is read while the audit arguments are built, so a null cvdId throws
            // NullReferenceException before logic runs. The audit label has the form "<reportName>
            // (<Mode label>: <integrityMode>)", for example "Nightly (Mode: Full)" if the label
            // text is "Mode".
            auditEventGenerator.AuditReportGeneration(ReportType.CvdIntegrityReport, reportName + " (" + ManagementStrings.Mode() + ": " + integrityMode + ")", cvdId.Id);
            return logic.GenerateCvdIntegrityReport(reportName, cvdId, integrityMode);
        }

        public ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode)
        {
            auditEventGenerator.AuditReportGeneration(ReportType.CvdIntegrityReport, reportName + " (" + ManagementStrings.Mode() + ": " + integrityMode + ")", cvdId.Id);
            return logic.GenerateWebCvdIntegrityReport(reportName, cvdId, integrityMode);
        }

        /// <summary>
        /// Generates a layer overlay fs integrity report.
        /// </summary>
        /// <param name="reportName">Report name</param>
        /// <param name="layerId">ID of layer or base image</param>
        /// <param name="volumeId">Volume being checked</param>
        /// <returns>Report ID</returns>
        public ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId)
        {
            // The audit label embeds the layer and the volume, for example "Check (L1 on 3)" when
            // layerId prints as "L1" and volumeId is 3.
            auditEventGenerator.AuditReportGeneration(ReportType.LayerIntegrityReport, reportName + " (" + layerId + " on " + volumeId + ")", null);
            return logic.GenerateLayerIntegrityReport(reportName, layerId, volumeId);
        }

        /// <summary>
        /// Generates a system report from the given template.
        /// </summary>
        /// <returns>The report id.</returns>
        public ReportId GenerateSystemTemplateReport(string reportName, Guid templateGuid)
        {
            auditEventGenerator.AuditReportGeneration(ReportType.SystemTemplateReport, reportName, null);
            return logic.GenerateSystemReportFromTemplate(reportName, templateGuid);
        }


        /// <summary>
        /// Deletes a set of reports.
        /// </summary>
        /// <param name="reportsId">The reports ids.</param>
        public void DeleteReports(IList<ReportId> reportsId)
        {
            auditEventGenerator.AuditDeleteReports(reportsId);
            logic.DeleteReports(reportsId);
        }

        #endregion //Reports

        #region Alarms

        /// <summary>
        /// Gets a page of alarmsd.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public IQueryPage<AlarmInfo> NextAlarms(PageProperties pageProperties)
        {
            return logic.NextAlarms(pageProperties).ToAlarmInfoQueryPage();
        }

        /// <summary>
        /// Gets a single alarm.
        /// </summary>
        /// <param name="alarmId">The alarm id.</param>
        public AlarmInfo GetAlarmInfo(AlarmId alarmId)
        {
            return logic.GetAlarmInfo(alarmId).ToAlarmInfo();
        }

        /// <summary>
        /// Gets alarms.
        /// </summary>
        /// <param name="alarmIds">The alarms ids.</param>
        public IList<AlarmInfo> GetAlarms(IList<AlarmId> alarmIds)
        {
            return logic.GetAlarms(alarmIds).ToAlarmInfoList();
        }

        /// <summary>
        /// Gets cvd alarm.
        /// </summary>
        /// <param name="pvdId"></param>
        public AlarmInfo GetCvdAlarm(PvdId pvdId)
        {
            return logic.GetCvdAlarm(pvdId).ToAlarmInfo();
        }

        public IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoList(serverStorage, logic.GetProblematicCvds(pvdIds)));
        }

        public QueryPage<ManagementCvdInfo> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.GetProblematicCvdsPageOf(pageProperties, cvdId)));
        }

        public QueryPage<ManagementCvdInfo> NextProblematicCvds(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => Translate.ToManagementCvdInfoQueryPage(serverStorage, logic.NextProblematicCvds(pageProperties)));
        }

        #endregion //Alarms

        /// <summary>
        /// Sets the subnet bandwidth limits.
        /// </summary>
        /// <param name="limits">The limits to use.</param>
        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            // The conversion runs before the audit. A null list, or an item that fails to convert,
            // throws before any audit record is written and before logic is called.
            IList<SubnetBandwidthLimit> sbledts = limits.Select(limit => limit.ToSubnetBandwitdhLimit()).ToList();
            auditEventGenerator.AuditUpdateSubnetLimits(limits);
            logic.UpdateSubnetBandwidthLimits(sbledts);
        }

        /// <summary>
        /// Gets service net subnet bandwidth limits
        /// </summary>
        /// <returns>the limits.</returns>
        public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits()
        {
            return logic.GetSubnetBandwidthLimits();
        }

        #region CEIP

        public bool IsCeipInstalled()
        {
            return logic.IsCeipInstalled();
        }

        public CeipInfo GetCeipInfo()
        {
            return logic.GetCeipInfo();
        }

        public bool SetCeip(CeipInfo info)
        {
            return logic.SetCeip(info);
        }

        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            logic.CeipRecord(featureName, entityId, info);
        }

        #endregion //CEIP

        /// <summary>
        /// Gets a page of web report containers.
        /// </summary>
        /// <returns></returns>
        public QueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties)
        {
            return logic.NextWebReportContainers(pageProperties).ToQueryPage();
        }

        /// <summary>
        /// Gets web report containers by type.
        /// </summary>
        /// <returns></returns>
        public IList<WebReportContainer> GetWebReportContainersByType(IList<ReportType> types)
        {
            return logic.GetWebReportContainersByType(types);
        }

        public WebReportContainer GetWebReportContainer(int id)
        {
            return logic.GetWebReportContainerById(id);
        }

        public ReportData GetScheduleReportData(int reportId, ReportType type)
        {
            return logic.GetScheduleReportData(reportId, type);
        }

        public void GetProbHandlerResult(ContainerId deviceId)
        {
            logic.GetProbHandlerResult(deviceId);
        }

        public System.IO.Stream DownloadReports(IList<long> reportIds)
        {
            return logic.DownloadReports(reportIds);
        }

        public StatisticEntityMap GetEntities()
        {
            return logic.GetEntities();
        }

        public StatisticsCollectorWrapper GetStatistics(int pageSize)
        {
            return logic.GetStatistics(pageSize);
        }

        public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp)
        {
            return logic.GetStatistics(pageSize, timeStamp);
        }

        public string PruneStatistics(DateTime timeStamp)
        {
            return logic.PruneStatistics(timeStamp);
        }

        public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username)
        {
            return logic.GetActiveDirectoryUserByUsername(username);
        }

        public void DumpQueuesContents()
        {
            logic.DumpQueuesContents();
        }

        #region CVD Fix

        /// <summary>
        /// Prepare an IoForge CVD for fix mode.
        /// </summary>
        /// <param name="cvdId">The CVD id.</param>
        /// <returns>Full path to PVD in fix mode</returns>
        public string PrepareForCvdFixMode(PvdId cvdId)
        {
            try
            {
                return logic.PrepareForCvdFixMode(cvdId);
            }
            catch (Exception e)
            {
                e.Data["cvdId"] = ToString(cvdId);
                throw;
            }
        }

        /// <summary>
        /// Finish the IoForge CVD fix mode. The container will be un-suspended only if it has no user-bound devices.
        /// </summary>
        /// <param name="cvdId">The CVD id.</param>
        /// <param name="leaveSuspended">Whether to leave the CVD manually-suspended.</param>
        /// <param name="dataSignatures">The data signature set calculated during fix.</param>
        /// <param name="metaSignatures">The metadata signature set calculated during fix.</param>
        public void FinishCvdFixMode(PvdId cvdId, bool leaveSuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            try
            {
                logic.FinishCvdFixMode(cvdId, leaveSuspended, dataSignatures, metaSignatures);
            }
            catch (Exception e)
            {
                e.Data["cvdId"] = ToString(cvdId);
                e.Data["leaveCvdManuallySuspended"] = ToString(leaveSuspended);
                // Signature lists are flattened through ToStringForArr, so a null list appears as
                // "null".
                e.Data["dataSignatures"] = ToStringForArr(dataSignatures);
                e.Data["metaSignatures"] = ToStringForArr(metaSignatures);
                throw;
            }
        }

        /// <summary>
        /// Finish layer fix mode.
        /// </summary>
        /// <param name="imageIdentifier">Base image/layer to finish a fix for.</param>
        /// <param name="dataSignatures">The data signature set calculated during fix.</param>
        /// <param name="metaSignatures">The metadata signature set calculated during fix.</param>
        public void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            try
            {
                logic.FinishLayerFixMode(imageIdentifier, dataSignatures, metaSignatures);
            }
            catch (Exception e)
            {
                e.Data["image"] = ToString(imageIdentifier);
                e.Data["dataSignatures"] = ToStringForArr(dataSignatures);
                e.Data["metaSignatures"] = ToStringForArr(metaSignatures);
                throw;
            }
        }

        #endregion //CVD Fix
        /// <summary>
        /// Updates the given cvd's comment.
        /// </summary>
        /// <param name="cvdId">The cvd to update.</param>
        /// <param name="comment">The new comment. String.empty for deleteting an existing comment</param>
        public void UpdateCvdComment(PvdId cvdId, string comment)
        {
            logic.UpdateCvdComment(cvdId, comment);
        }

        /// <summary>
        /// Collect diagnostics (sysreport) from the given container(s).
        /// </summary>
        public TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.CollectSysReports(containerIds, sysreportCollectionInfo).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditCreateSysReport(containerIds, sysreportCollectionInfo, taskInfo);
            }
        }

		/// <summary>
		/// Collect diagnostics (sysreport) from the given server
		/// </summary>
		/// <param name="serverId">server id</param>
		/// <param name="sysreportCollectionInfo">info that indicates which info to collect from the server</param>
		public TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.CollectServerSysReport(serverId, sysreportCollectionInfo).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditCreateServerSysReport(serverId, sysreportCollectionInfo, taskInfo);
            }
        }
		/// <summary>
		/// Imports drivers from server path into the DB.
		/// </summary>
		/// <param name="path">Server path</param>
		/// <param name="folderId">Target folder id</param>
		/// <param name="keepFolderStructure">Whether to keepo the same folder structure</param>
		/// <returns>task id</returns>
		public TaskInfo ImportDrivers(string path, FolderId folderId, bool keepFolderStructure)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.ImportDrivers(path, folderId, keepFolderStructure).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditImportDrivers(path, folderId, keepFolderStructure, taskInfo);
            }
        }

        /// <summary>
        /// Validates a folder name
        /// </summary>
        /// <param name="name">Name of the folder</param>
        /// <param name="parentFolder">Parent folder</param>
        public void ValidateFolderName(string name, FolderId parentFolder)
        {
            logic.ValidateFolderName(name, parentFolder);
        }
        /// <summary>
        /// Creates a required folder
        /// </summary>
        /// <param name="name">Name of the folder</param>
        /// <param name="parentFolder">Parent folder</param>
        public FolderId AddFolder(string name, FolderId parentFolder)
        {
            auditEventGenerator.AuditAddFolder(name);
            return logic.AddFolder(name, parentFolder);
        }

        /// <summary>
        /// Removes a required folder by its id.
        /// </summary>
        /// <param name="folderId">Folder id</param>
        /// <returns>True on success</returns>
        public bool RemoveFolder(FolderId folderId)
        {
            auditEventGenerator.AuditRemoveFolder(folderId);
            return logic.RemoveFolder(folderId);
        }

        /// <summary>
        /// Renames a folder.
        /// </summary>
        /// <param name="folderId">Folder id</param>
        /// <param name="name">The new name</param>        
        public void RenameFolder(FolderId folderId, string name)
        {
            auditEventGenerator.AuditRenameFolder(folderId, name);
            logic.RenameFolder(folderId, name);
        }

        /// <summary>
        /// Lists all top-level folders.
        /// </summary>
        public IList<FolderInfo> ListAllFolders()
        {
            return logic.ListAllFolders().ToFolderInfoList();
        }

        /// <summary>
        /// Lists all nested folders, based on given folder id (layer-by-layer).
        /// </summary>
        public IList<FolderInfo> ListFolders(FolderId folderId)
        {
            return logic.ListFolders(folderId).ToFolderInfoList();
        }

        /// <summary>
        /// Lists all top-level folders for a given profile.
        /// </summary>
        public IList<FolderInfo> ListProfileFolders(ProfileId profileId)
        {
            return logic.ListProfileFolders(profileId).ToFolderInfoList();
        }

        /// <summary>
        /// Adds drivers to a given folder.
        /// </summary>
        public void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers)
        {
            auditEventGenerator.AuditAddDriversToFolder(folderId);
            // Only the folder is audited, not which drivers were added. RemoveDriversFromFolder
            // below does the same.
            logic.AddDriversToFolder(folderId, drivers);
        }

        /// <summary>
        /// Removes drivers from a given folder.
        /// </summary>
        public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers)
        {
            auditEventGenerator.AuditRemoveDriversFromFolder(folderId);
            logic.RemoveDriversFromFolder(folderId, drivers);
        }
        
        /// <summary>
        /// Lists drivers in a given folder, uses paging for efficiency.
        /// All folder in sub-folder are ignored in this method
        /// </summary>
        public QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => logic.NextDrivers(folderId, pageProperties).ToDriverInfoQueryPage());
        }

        /// <summary>
        /// Deletes drivers from the DB, also removes their folder assosiation.
        /// </summary>
        public void DeleteDrivers(IList<DriverId> ids)
        {
            auditEventGenerator.AuditDeleteDrivers(ids);
            logic.DeleteDrivers(ids);
        }

        /// <summary>
        /// Gets a page of driver profiles.
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<ProfileInfo> NextProfiles(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => logic.NextProfiles(pageProperties).ToProfileInfoQueryPage());
        }

        /// <summary>
        /// Gets driver profiles.
        /// </summary>
        /// <param name="profileIds">The profiles ids.</param>
        public IList<ProfileInfo> GetProfiles(IList<ProfileId> profileIds)
        {
            return serverStorage.RunQuery(s => logic.GetProfiles(profileIds).ToProfileInfoList());
        }

        /// <summary>
        /// Adds a new driver profile to the database.
        /// </summary>
        /// <param name="name">The profile to add.</param>
        /// <param name="description">The profile description</param>
        /// <param name="filterExpression">filterExpression</param>
        /// <param name="folderIds">folderIds</param>
        /// <returns>created profile id</returns>
        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds)
        {
            auditEventGenerator.AuditAddProfile(name);
            return logic.AddProfile(name, description, filterExpression, folderIds);
        }

        /// <summary>
        /// Updates a profile's info.
        /// </summary>
        /// <param name="profileId">The profile</param>
        /// <param name="name">The new profile name</param>
        /// <param name="description">The new profile description</param>
        public void UpdateProfileInfo(ProfileId profileId, string name, string description)
        {
            auditEventGenerator.AuditUpdateProfileInfo(profileId, name);
            logic.UpdateProfileInfo(profileId, name, description);
        }

        /// <summary>
        /// Updates a profile's folders.
        /// </summary>
        /// <param name="profileId">The profile</param>
        /// <param name="folderIds">The new folders</param>
        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds)
        {
            auditEventGenerator.AuditUpdateProfileFolders(profileId);
            logic.UpdateProfileFolders(profileId, folderIds);
        }

        /// <summary>
        /// Updates a profile's filter.
        /// </summary>
        /// <param name="profileId">The profile</param>
        /// <param name="filterExpression">The new filter</param>
        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression)
        {
            auditEventGenerator.AuditUpdateProfileFilter(profileId);
            logic.UpdateProfileFilter(profileId, filterExpression);
        }

        /// <summary>
        /// Removes profiles.
        /// </summary>
        /// <param name="profileIds">The profile ids.</param>
        public void RemoveProfiles(IList<ProfileId> profileIds)
        {
            auditEventGenerator.AuditRemoveProfiles(profileIds);
            logic.RemoveProfiles(profileIds);
        }

        /// <summary>
        /// Removes a profile.
        /// </summary>
        /// <param name="profileName">The profile name.</param>
        public void RemoveProfileByName(string profileName)
        {
            auditEventGenerator.AuditRemoveProfile(profileName);
            logic.RemoveProfileByName(profileName);
        }


        #region Tasks Func
        /// <summary>
        /// Cancels a task. status=CANCELLED.
        /// </summary>
        /// <param name="taskIds">Task identifiers.</param>
        public void CancelTasks(IList<TaskId> taskIds)
        {
            // The cancel, pause and resume operations each audit the task ids first, so a request
            // that logic rejects still appears in the audit.
            auditEventGenerator.AuditCancelTasks(taskIds);
            logic.CancelTasks(taskIds);
        }

        /// <summary>
        /// Pauses a task. status=PAUSED.
        /// </summary>
        /// <param name="taskIds">Task identifiers.</param>
        public void PauseTasks(IList<TaskId> taskIds)
        {
            auditEventGenerator.AuditPauseTasks(taskIds);
            logic.PauseTasks(taskIds);
        }

        /// <summary>
        /// Resumes a task obtained from state that allows = status!=COMPLETED, CANCELLED.
        /// </summary>
        /// <param name="taskIds">Task identifiers.</param>
        public void ResumeTasks(IList<TaskId> taskIds)
        {
            auditEventGenerator.AuditResumeTasks(taskIds);
            logic.ResumeTasks(taskIds);
        }

        #endregion //Tasks Func
        #region Server and Volume Management

        /// <summary>
        /// Moves service data files (specifically SIS2 data) to a different Volume. 
        /// </summary>
        /// <param name="volumeId">The destination volumeId</param>
        /// <returns>The new TaskInfo</returns>
        public TaskInfo MoveServiceFiles(int volumeId)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.MoveServiceFiles(volumeId).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                auditEventGenerator.AuditMoveServiceFiles(volumeId, taskInfo);
            }
        }

        /// <summary>
        /// Moves securestream data files (specifically SIS2 data) to a new volume for the given server 
        /// </summary>
        /// <param name = "serverId"> The server identifier</param>
        /// <param name = "newVolume"> The new volume path for SIS2 data</param>
        public void MoveSis2Data(int serverId, string newVolume)
        {
            auditEventGenerator.AuditMoveSis2Data(serverId, newVolume);
            logic.MoveSis2Data(serverId, newVolume);
        }

        /// <summary>
        /// Cancels layer assignments
        /// </summary>
        /// <param name="assignmentIds">Assignment identifiers.</param>
        public void CancelLayerAssignments(IList<long> assignmentIds)
        {
            auditEventGenerator.AuditCancelLayerAssignments(assignmentIds);
            logic.CancelLayerAssignments(assignmentIds);
        }

        public ContainerDriverInfo GetContainerProfileInfo(ContainerId containerId)
        {
            return logic.GetContainerProfileInfo(containerId);
        }
        #endregion

        /// <summary>
        /// Enables/Disdables drivers.
        /// </summary>
        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
        {
            auditEventGenerator.AuditSetDriverEnabled(driverIds, enabled);
            logic.SetDriverEnabled(driverIds, enabled);
        }

        public void SetDriverLibrary(IList<PvdId> pvdIds)
        {
            auditEventGenerator.AuditSetDriverLibrary(pvdIds);
            // false selects the device path. SetDriverLibraryForReference passes true and uses the
            // same audit call.
            logic.SetDriverLibrary(pvdIds, false);
        }

        public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds)
        {
            return logic.ValidateSetCollectionDriverLibrary(collectionIds);
        }

        public CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return logic.ValidateCollectionMigration(collectionIds, domainInfo, biIdentifier, appLayerIdentifiers);
        }

        public CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds)
        {
            return logic.ValidateEnforceAllCollectionLayers(collectionIds);
        }

        public CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
        {
            return logic.ValidateCollectionBiAssignment(collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
        }

        public void SetDriverLibraryForReference(IList<PvdId> pvdIds)
        {
            auditEventGenerator.AuditSetDriverLibrary(pvdIds);
            logic.SetDriverLibrary(pvdIds, true);
        }
        
        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds)
        {
            return logic.ValidateSetDriverLibrary(pvdIds);
        }

        public void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed)
        {
            auditEventGenerator.AuditAllowWebAccess(pvdIds, isAllowed);
            logic.AllowWebAccess(pvdIds, isAllowed);
        }

		public TaskInfo ApplyMigrationTask(TaskId taskId, bool onlyCompleted)
		{
            auditEventGenerator.AuditApplyMigrationTask(taskId, onlyCompleted);
			// The migration and provisioning forms call the same logic method. Only the audit call
			// above them differs.
			return logic.ApplyLayerDownloadTask(taskId, onlyCompleted).ToTaskInfo();
		}

		public TaskInfo ApplyProvisionTask(TaskId taskId, bool onlyCompleted)
		{
            auditEventGenerator.AuditApplyProvisionTask(taskId, onlyCompleted);
			// The provisioning apply shares logic with ApplyMigrationTask; only the audit method
			// differs.
			return logic.ApplyLayerDownloadTask(taskId, onlyCompleted).ToTaskInfo();
		}

		public TaskInfo ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted)
		{
            // The trailing true marks this as a migration or provisioning apply. The plain
            // layer-download methods below pass false.
            auditEventGenerator.AuditApplyLayerDownloadAssignment(ids, onlyCompleted, AuditEventCodes.APPLY_MIGRATION_CVD,true);
			return logic.ApplyMigrationAssignment(ids, onlyCompleted).ToTaskInfo();
		}

		public TaskInfo ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted)
		{
            auditEventGenerator.AuditApplyLayerDownloadAssignment(ids, onlyCompleted, AuditEventCodes.APPLY_PROVISONING_CVD, true);
			return logic.ApplyProvisioningAssignment(ids, onlyCompleted).ToTaskInfo();
		}

		public TaskInfo ApplyLayerDownloadTask(TaskId taskId, bool onlyCompleted)
		{
            // The audit code depends on onlyCompleted: APPLY_LAYER_DOWNLOAD_TASK_COMPLETED_ONLY
            // when true, APPLY_LAYER_DOWNLOAD_TASK when false. APPLY_LAYER_DOWNLOAD_CVD is
            // always passed as the second code.
            auditEventGenerator.AuditApplyLayerDownloadTask(taskId, onlyCompleted, onlyCompleted ? AuditEventCodes.APPLY_LAYER_DOWNLOAD_TASK_COMPLETED_ONLY : AuditEventCodes.APPLY_LAYER_DOWNLOAD_TASK, AuditEventCodes.APPLY_LAYER_DOWNLOAD_CVD, false);
			return logic.ApplyLayerDownloadTask(taskId, onlyCompleted).ToTaskInfo();
		}

		public IList<TaskInfo> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted)
		{
            auditEventGenerator.AuditApplyLayerDownloadAssignment(ids, onlyCompleted, AuditEventCodes.APPLY_LAYER_DOWNLOAD_CVD, false);
			return logic.ApplyLayerDownloadAssignment(ids, onlyCompleted).ToTaskInfoList();
		}

        public IList<CvdUserBinding> ListCvdUsers(PvdId cvdId)
        {
            return logic.ListCvdUsers(cvdId);
        }

        public void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding)
        {
            auditEventGenerator.AuditUpdateCvdUser(cvdId, updatedBinding);
            logic.UpdateCvdUser(cvdId, updatedBinding);
        }

        public TaskInfo BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, bool allowDecrypted)
		{
            TaskInfo taskInfo = null;
			try
			{
                taskInfo = logic.BiLessRebase(containerId, pvdId, domainInfo).ToTaskInfo();
				return taskInfo;
			}
			finally
			{
                // A BI-less rebase is audited as an assignment to an existing cvd, with null
                // image, null added and removed layers, and uOnly false. allowDecrypted reaches
                // only this record.
                auditEventGenerator.AuditAssignContainerToAnExistingCvd(containerId, pvdId, null, null, null, domainInfo, false ,allowDecrypted, taskInfo);
			}
		}

        public AssignmentCompatibilityValidationResult ValidateCaptureLayer(ContainerId containerId, LayerType layerType)
        {
            return logic.ValidateCaptureLayer(containerId, layerType);
        }

        public int UsmtStartImport()
        {
            // Only the start of a USMT import is audited. The open, transfer, finish and cancel
            // calls that follow carry the returned session id and write no audit record.
            auditEventGenerator.AuditUsmtStartImport();
            return logic.UsmtStartImport();
        }

	    public int UsmtOpenFile(int sessionId,  string path, byte[] data, bool isLast)
        {
            return logic.UsmtOpenFile(sessionId, path, data, isLast);
        }

        public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
        {
            logic.UsmtTransferFileData(sessionId, fileId, data, isLast);
        }

        public void UsmtFinishImport(int sessionId)
        {
            logic.UsmtFinishImport(sessionId);
        }

        public void UsmtCancelImport(int sessionId)
        {
            logic.UsmtCancelImport(sessionId);
        }

        public UsmtInfo GetUsmtInfo(OSVersion osVersion)
        {
            return logic.GetUsmtInfo(osVersion);
        }

        public string GetUsmtFolderPath(OSVersion osVersion)
        {
            return logic.GetUsmtFolderPath(osVersion);
        }

		public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(
				ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
		{
			try
			{
				return logic.ValidateBiLessRebase(containerId, pvdId, domainInfo);
			}
			catch (Exception e)
			{
				e.Data["containerId"] = ToString(containerId);
				e.Data["pvdId"] = ToString(pvdId);
				throw;
			}
		}

        /// <summary>
        /// Gets a list of license keys for a BI.
        /// </summary>
        /// <param name="biIdentifier">BI to get keys for</param>        
        public IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier)
        {
            return logic.GetBiLicenseKeys(biIdentifier);
        }

        /// <summary>
        /// Sets the list of license keys for a BI (removes if keys is empty or null).
        /// </summary>
        /// <param name="biIdentifier">BI to set keys for</param>
        /// <param name="changedKeys">The keys/values for the BI.</param>
        public void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys)
        {
            auditEventGenerator.AuditSetBiLicenseKeys(biIdentifier, changedKeys);
            logic.SetBiLicenseKeys(biIdentifier, changedKeys);
        }

        /// <summary>
        /// Returns the branch reflector subnets in force for the given device.
        /// </summary>
        public string[] GetBranchReflectorSubnets(ContainerId containerId)
        {
            return logic.GetBranchReflectorSubnets(containerId);
        }


        /// <summary>
        /// Returns the list of devices that have Branch Reflector enabeld and are in same subnet than deviceId
        /// </summary>
        /// <param name="deviceId">Id of device to look for potential branch reflectors</param>        
        public IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId)
        {
            return logic.GetPotentialBranchReflectors(deviceId);
        }

        /// <summary>
        /// Validates the device provisioning operation.
        /// </summary>
        /// <param name="containerIds">The ids of the device.</param>
        /// <param name="imageIdentifier">The identifier of the OS version to be assigned</param>        
        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo)
        {
            try
            {
                return logic.ValidateBiProvisioining(containerIds, imageIdentifier, domainInfo);
            }
            catch (Exception e)
            {
                // Only the image identifier is attached; the container ids and domain info are
                // not.
                e.Data["ImageIdentifier"] = ToString(imageIdentifier);
                throw;
            }
        }

        /// <summary>
        /// Validates the device provisioning operation.
        /// </summary>
        /// <param name="containerIds">The ids of the device.</param>
        /// <param name="imageIdentifier">The identifier of the OS version to be assigned</param>
        /// <param name="appLayerIdentifiers">List of identifiers of the app layers to be assigned</param>
        /// <param name="domainInfo">The domain information.</param>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            try
            {
                return logic.ValidateBiProvisioining(containerIds, imageIdentifier, appLayerIdentifiers, domainInfo);
            }
            catch (Exception e)
            {
                e.Data["ImageIdentifier"] = ToString(imageIdentifier);
                throw;
            }
        }

		public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            try
            {
                return logic.ValidateBiProvisioining(devPairs, imageIdentifier, appLayerIdentifiers);
            }
            catch (Exception e)
            {
                e.Data["ImageIdentifier"] = ToString(imageIdentifier);
                throw;
            }
        }

        /// <summary>
        /// Validates the layer group (including the base image) provisioning operation.
        /// </summary>
        /// <param name="containerIds">The ids of the device.</param>
        /// <param name="layerGroupId">The LayerGroup identifier</param>
        /// <param name="imageIdentifier">The identifier of the OS version to be assigned (the BI of the input layer group)</param>
        /// <param name="appLayerIdentifiers">List of identifiers of the app layers to be assigned (the BI of the input layer group will not be sent)</param>
        /// <param name="domainInfo">The domain information.</param>
        public IList<AssignmentCompatibilityValidationResult> ValidateLayerGroupProvisioning(IList<ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            try
            {
                return logic.ValidateBiProvisioining(containerIds, layerGroupId, imageIdentifier, appLayerIdentifiers, domainInfo);
            }
            catch (Exception e)
            {
                // For layer-group validation the layer group id is attached instead of the image
                // identifier.
                e.Data["LayerGroupId"] = ToString(layerGroupId);
                throw;
            }
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return logic.ValidateForceUploadPendingAssignmentDevice(deviceId, cvdId);
        }

	    public TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
	    {
			// The audit is written before logic returns the task, so the record holds only the
			// device and cvd ids.
			auditEventGenerator.AuditForceUploadPendingAssignmentDevice(deviceId, cvdId);
            return logic.ForceUploadPendingAssignmentDevice(deviceId, cvdId);

	    }

        /// <summary>
        /// Returns the list of app layers currently assigned to the cvd's base image
        /// </summary>
        /// <param name="cvdId">The cvd id</param>        
        public IList<BaseImageInfo> GetAppLayers(PvdId cvdId) 
        {
            try
            {
                return logic.GetCombinedAppLayersList(cvdId);
            }
            catch (Exception e)
            {
                e.Data["cvdId"] = ToString(cvdId);
                throw;
            }
        }

        public IList<BaseImageInfo> GetAllEligibleAppLayers()
        {
            return logic.GetAllEligibleAppLayers();
        }

        public IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds)
        {
            return logic.GetAppLayersForCvds(cvdIds);
        }

        public IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            return logic.GetTimelineForCvd(cvdId, startTime, endTime);
        }

        /// <summary>
        /// Returns cvds that the user is bound to, that match the search parameters
        /// </summary>
        public IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser)
        {
            return logic.HandleWebUserCvdQuickSearch(userInput, maxNumOfUsers, maxNumOfCvdsPerUser);
        }

        /// <summary>
        /// Checks that the device meet the requirements for capturing a layer,
        /// including if it's the only device in its CVD.
        /// </summary>
        /// <param name="deviceId">The id of the device to validate.</param>
        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId)
        {
            return logic.ValidateStartAppLayerCapture(deviceId);
        }

        /// <summary>
        /// For the given device, create a snapshot, boot it, prepare it for app layer scan
        /// </summary>
        /// <param name="containerId">The device to start capture on.</param>
        /// <param name="policyId">The id of the upload policy to associate with the new CVD and layer.</param>
        /// <param name="volumeId">Volume name</param>
        public TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId)
        {
            TaskInfo taskInfo = null;
            try
            {
                taskInfo = logic.StartAppLayerCapture(containerId, policyId, volumeId).ToTaskInfo();
                return taskInfo;
            }
            finally
            {
                // On failure the audit receives a null task. policyId and volumeId are not part of
                // the record.
                auditEventGenerator.AuditStartAppLayerCapture(containerId, taskInfo);
            }
        }

        public IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId)
        {
            return
                serverStorage.RunQuery(
                    s => Translate.ToManagementCvdInfoList(serverStorage, ManagementEnvironment.GetCommonStorageOperations().GetAssociatedCvds(s, taskId)));
        }

        /// <summary>
        /// Check that a reference cvd could be finalized, that is at least on active device is connected to the CVD
        /// </summary>        
        public bool ValidateCvdCouldBeFinalized(PvdId referenceCvd)
        {
            return logic.ValidateCvdCouldBeFinalized(referenceCvd);
        }

        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds) 
        {
            return logic.GetBiAssignedStatus(cvdIds);
        }

        /// <summary>
        /// Gets lists of BaseImageInfo that contains the all app layers assigned to the CVDs, and additionaly marks the app layers that are assigned to all the CVDs.
        /// </summary>
        /// <param name="cvdIds">The CVDs that will be used to get the app layers list</param>
        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds)
        {
            return logic.GetAppLayersWithAssignStatusForCvds(cvdIds);
        }

        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds)
        {
            return logic.GetAppLayersWithAssignStatusForCollections(collectionIds);
        }

        /// <summary>
        /// Returns set of license keys from stored characteristics in previous version BI
        /// </summary>
        /// <param name="containerId">Id of the container to find the characteristics</param>
        /// <param name="previousBiVersion">The previous BI version</param>
        public IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion)
        {
            return logic.GetLicenseKeysFromCharacteristicsIfExist(containerId, previousBiVersion);
        }

        /// <summary>
        /// Finds app layers for which there is an applicable upgrade code.
        /// </summary>
        /// <param name="deviceId">The id of the device</param>
        /// <returns>The app layers that are upgrades to current installed app layers on the device.</returns>
        public IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId)
        {
            return logic.GetUpdateCandidateAppLayersForDevice(deviceId);
        }

        public TaskInfo ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId,  string[] licenseKeys)
        {
            try
            {
                return logic.ImportVirtualDisk(virtualDiskPath, appLayerName, volumeId, licenseKeys).ToTaskInfo();
            }
            finally
            {
                // The audit is in finally and records only the virtual disk path. It is written
                // whether or not the import succeeds, and no task result is attached.
                auditEventGenerator.AuditAppLayerCaptureFromVirtualDisk(virtualDiskPath);
            }
        }

        /// <summary>
        /// Gets a page of Management Server Nodes
        /// </summary>
        /// <param name="pageProperties">Descriptor for the page.</param>
        /// <returns></returns>
        public QueryPage<CombinedMgmtNode> NextManagementServerNodes(PageProperties pageProperties)
        {
            // Same runtime-type requirement as NextServers. logic must return a
            // QueryPage<CombinedMgmtNode> instance or the cast throws InvalidCastException.
            return (QueryPage<CombinedMgmtNode>)logic.NextMongoServerNodes(pageProperties);
        }

        /// <summary>
        /// Gets a list of all ManagementServerNodes (for the Configuration UI)
        /// </summary>
        public IList<MongoServerNodeInfo> GetAllMongoServerNodes()
        {
            return logic.GetAllMongoServerNodes().ToMongoServerNodeInfoList();
        }


        /// <summary>
        /// Gets a list of the resulting App Layer for the given commands IDs.
        /// </summary>
        /// <param name="taskIds">the list of task IDs.</param>
        /// <returns>List of AppLayerIds wrapped in dtos with the corresponding task info</returns>
        public IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds)
        {
            return logic.GetAppCaptureTasks(taskIds);
        }

        /// <summary>
        /// Gets a page of layer groups
        /// </summary>
        /// <param name="pageProperties"></param>
        /// <returns></returns>
        public QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties)
        {
            return serverStorage.RunQuery(s => logic.NextLayerGroups(pageProperties).ToLayerGroupInfoQueryPage());
        }

        /// <summary>
        /// Imports a layer group
        /// </summary>
        public IList<LayerGroupInfo> ImportLayerGroups(IList<LayerGroupInfo> groups)
        {
            auditEventGenerator.AuditImportLayerGroups(groups);
            // The audit uses the incoming DTOs. Translating them to entities through serverStorage
            // happens afterwards, so a translation failure still leaves an audit record.
            return logic.ImportLayerGroups(Translate.ToLayerGroupList(serverStorage, groups)).ToLayerGroupInfoList();
        }

        /// <summary>
        /// Gets a layer group
        /// </summary>
        public IList<LayerGroupInfo> GetLayerGroupInfo(byte[] content)
        {
            return logic.GetLayerGroup(content).ToLayerGroupInfoList();
        }
        /// <summary>
        /// Gets a counter of cvds for an ongoing assignments
        /// </summary>
        /// <param name="cvdIds">The list of CVDs</param>
        /// <returns></returns>
        public int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds)
        {
            // Same logic method name as the task-based overload below. The argument type, PvdId or
            // TaskId, decides which one runs.
            return logic.GetNumberOfCvdsWithOngoingAssignmentsCount(cvdIds);
        }

        /// <summary>
        /// Gets a number of affected cvds and apply layer tasks.
        /// If the number of affected cvds greater than Maximum value,
        /// the number of affected cvds equal maximum value
        /// </summary>
        /// <param name="taskIds">The list of task identifiers applying different layers.</param>
        /// <returns> Number of affected CVDs, canceled and number of applying tasks.</returns>
        public ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(IList<TaskId> taskIds)
        {
            return logic.GetNumberOfCvdsWithOngoingAssignmentsCount(taskIds);
        }

        /// <summary>
        ///     Parameters for UI, that are stored in the Common JSon config file
        /// </summary>
        /// <param name="key">name of the key</param>
        /// <returns>string that contains Json object with user preference parameters</returns>
        public string GetUserPreferenceParam(string key)
        {
            return logic.GetUserPreferenceParam(key);
        }

        /// <summary>
        ///     Set Prefference Parameters, that are stored in the Common JSon config file
        /// </summary>
        /// <param name="key">name of the key</param>
        /// <param name="value">string </param>
        public void SetUserPreferenceParam(string key, string value)
        {
            // Preference writes are not audited. The value is passed to logic unchanged.
            logic.SetUserPreferenceParam(key, value);
        }
	}
}
