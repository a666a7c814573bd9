using System;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Reports.BaseIntegrity;
using Ralsalia.Server.Common.Management.Server.Server.Reports.DeviceHardware;
using Ralsalia.Server.Common.Management.Server.Server.Reports.Module;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ServerStorage;
using Ralsalia.Server.Common.Management.Server.Server.Reports.SystemTemplate;

namespace Ralsalia.Server.Common.Reports
{
    /// <summary>
    /// Builds the reporter of a report the server runs from the report's parameters, one reporter
    /// for each kind of report the reports store asks for.
    /// </summary>
    public class ReportProvider : IReporterProvider
    {
        private readonly IServerCommonEnvironment serverCommonEnvironment;

        public ReportProvider(IServerCommonEnvironment serverCommonEnvironment)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
        }

        public IReporter CreateReporter(IRunReportParams runReportParams)
        {
            var storage = runReportParams as RunServerStorageParams;
            if (storage != null)
            {
                return new ServerStorageReporter(storage.Name, storage.User, storage.VolumeIds, storage.CreationDate);
            }
            var hardware = runReportParams as RunDeviceHardwareReportParams;
            if (hardware != null)
            {
                return new DeviceHardwareReporter(hardware.Name, hardware.User, hardware.ContainerIds, hardware.CreationDate);
            }
            var template = runReportParams as RunSystemReportFromTemplateParams;
            if (template != null)
            {
                return new SystemTemplateReporter(serverCommonEnvironment, template.Name, template.User, template.TemplateGuid, template.CreationDate);
            }
            var programs = runReportParams as RunProgramListDryRunReportParams;
            if (programs != null)
            {
                return new ProgramListDryRun(programs.Name, programs.User, programs.BiIdentifier, programs.AddedLayerIdentifiers,
                    programs.RemovedLayerIdentifiers, programs.CvdIds, null, null, DateTime.Now, EnforceStatus.NotEnforced);
            }
            var modules = runReportParams as RunModuleListDryRunParams;
            if (modules != null)
            {
                return new ModuleListDryRunReporter(serverCommonEnvironment, modules.Name, modules.User, modules.CreationDate, serverCommonEnvironment.Storage,
                    modules.BiIdentifier, modules.AddedLayerIdentifiers, modules.CvdIds);
            }
            var cvdIntegrity = runReportParams as RunCvdIntegrityReportParams;
            if (cvdIntegrity != null)
            {
                return new CvdIntegrityReporter(serverCommonEnvironment, cvdIntegrity.Name, cvdIntegrity.User, cvdIntegrity.CreationDate,
                    cvdIntegrity.CvdId, cvdIntegrity.IntegrityMode, cvdIntegrity.TopLayerOnly);
            }
            var layerIntegrity = runReportParams as RunLayerIntegrityReportParams;
            if (layerIntegrity != null)
            {
                return new LayerIntegrityReporter(serverCommonEnvironment, layerIntegrity.Name, layerIntegrity.User, layerIntegrity.CreationDate,
                    layerIntegrity.LayerId, layerIntegrity.VolumeId);
            }
            throw new NotSupportedException(string.Format("The server has no reporter for {0} reports", runReportParams.ReportType));
        }
    }
}
