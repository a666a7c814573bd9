namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Xml.Linq;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Stores;

    /// <summary>
    /// The admin API's reports (run by the reports store for the calling user, on the CVDs named
    /// and those of the collections named), the common server settings export, gateways and task
    /// pausing.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        private static IReportsStore ReportsStore {
            get { return ManagementEnvironment.GetReportsStore(); }
        }

        public ReportId GenerateServerStorageReport(string name, IList<int> volumeIds) {
            return ReportsStore.GenerateServerStorageReport(name, GetUserName(), volumeIds);
        }

        public ReportId GenerateDeviceHardwareReport(string name, IList<PvdId> pvdIds, IList<CollectionId> collectionIds) {
            var containerIds = storage.RunQuery(s => AllCvds(s, pvdIds, collectionIds).Where(c => c.Container != null).Select(c => c.Container.ContainerId).Distinct().ToList());
            return ReportsStore.GenerateDeviceHardwareReport(name, GetUserName(), containerIds);
        }

        public ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds) {
            return ReportsStore.GenerateModuleReport(name, GetUserName(), biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, AllCvdIds(pvdIds, collectionIds));
        }

        public ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers,
                                                         IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds) {
            return ReportsStore.GenerateProgramFileCvdDiff(reportName, GetUserName(), biId, addedLayerIdentifiers, removedLayerIdentifiers, AllCvdIds(cvdIds, collectionIds));
        }

        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode) {
            return ReportsStore.GenerateCvdIntegrityReport(reportName, cvdId, integrityMode, GetUserName(), false);
        }

        /// <summary>
        /// The web's form: a report that cannot be started is answered, not thrown.
        /// </summary>
        public ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode) {
            try {
                return new ScheduleResult(ErrorCode.Success, GenerateCvdIntegrityReport(reportName, cvdId, integrityMode).ToString());
            } catch (FaultException<ManagementServerFaultCode> e) {
                return new ScheduleResult(ErrorCode.UnknownReason, ManagementServerFaultCode.GetExceptionDescription(e));
            }
        }

        /// <summary>
        /// The layer is checked as the servers of this protocol version read it.
        /// </summary>
        public ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId) {
            return ReportsStore.GenerateLayerIntegrityReport(reportName, layerId, volumeId, GetUserName(),
                                                             ConfigEnvironment.GetConfigNumericInt(ConfigParameter.ProtocolVersion, 0));
        }

        public ReportId GenerateSystemReportFromTemplate(string reportName, Guid templateGuid) {
            return ReportsStore.GenerateSystemReportFromTemplate(reportName, GetUserName(), templateGuid);
        }

        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat) {
            return ReportsStore.GetReportContent(reportId, reportFormat);
        }

        public ReportData GetReportData(ReportId reportId) {
            return ReportsStore.GetReportData(reportId);
        }

        /// <summary>
        /// Every setting as an attribute of one ConfigItem, the form the settings import reads.
        /// </summary>
        public string GetCommonServerConfig() {
            var item = new XElement("ConfigItem", GetConfigParams().Select(p => new XAttribute(p.Key, p.Value ?? string.Empty)));
            return new XElement("Config", item).ToString();
        }

        public int RegistGatewayServer(GatewayServerNode node) {
            return storage.RunUpdate(s => commonStorageOperations.RegistGatewayServer(s, node));
        }

        public void UpdateGatewayStatus(GatewayServerNode node) {
            storage.RunUpdate(s => commonStorageOperations.UpdateGateway(s, node));
        }

        public void RemoveGatewayServers(IList<int> gatewayServerIds) {
            storage.RunUpdate(s => {
                foreach (int id in gatewayServerIds) {
                    commonStorageOperations.RemoveGatewayServer(s, id);
                }
            });
        }

        public void PauseTasks(IList<TaskId> taskIds) {
            taskMonitor.PauseTasks(taskIds);
        }

        public void ResumeTasks(IList<TaskId> taskIds) {
            taskMonitor.ResumeTasks(taskIds);
        }

        private IList<Pvd> AllCvds(NHibernate.ISession s, IList<PvdId> pvdIds, IList<CollectionId> collectionIds) {
            var cvds = new List<Pvd>();
            if (pvdIds != null && pvdIds.Count > 0) {
                cvds.AddRange(managementStorageOperations.GetCvdsWithContainers(s, pvdIds));
            }
            if (collectionIds != null && collectionIds.Count > 0) {
                cvds.AddRange(collectionStorageOperations.GetCollectionCvds(s, collectionIds).Where(c => cvds.All(d => !d.PvdId.Equals(c.PvdId))));
            }
            return cvds;
        }

        private IList<PvdId> AllCvdIds(IList<PvdId> pvdIds, IList<CollectionId> collectionIds) {
            return storage.RunQuery(s => AllCvds(s, pvdIds, collectionIds).Select(c => c.PvdId).ToList());
        }
    }
}
