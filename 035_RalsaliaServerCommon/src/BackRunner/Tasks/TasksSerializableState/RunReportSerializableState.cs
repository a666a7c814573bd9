using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// Saved state of running a report: the report, and the parameters of its kind, each under a
    /// key of its own, so that the reporter is built again from them on every run.
    /// </summary>
    public class RunReportSerializableState : TaskSerializableState
    {
        const string KeyReportId = "ReportId";
        const string KeyReportType = "ReportType";
        const string KeyName = "Name";
        const string KeyUser = "User";
        const string KeyCreationDate = "CreationDate";
        const string KeyVolumeIds = "VolumeIds";
        const string KeyContainerIds = "ContainerIds";
        const string KeyCvdIds = "CvdIds";
        const string KeyBiIdentifier = "BiIdentifier";
        const string KeyAddedLayers = "AddedLayers";
        const string KeyRemovedLayers = "RemovedLayers";
        const string KeyTemplateGuid = "TemplateGuid";
        const string KeyIntegrityMode = "IntegrityMode";
        const string KeyTopLayerOnly = "TopLayerOnly";
        const string KeyVolumeId = "VolumeId";

        public ReportId reportId;
        public IRunReportParams reportParams;

        public override string Serialize()
        {
            var parameters = GetCommonParameters();
            parameters.Add(KeyReportId, reportId.Id);
            parameters.Add(KeyReportType, (int)reportParams.ReportType);
            parameters.Add(KeyName, reportParams.Name);
            parameters.Add(KeyUser, reportParams.User);
            parameters.Add(KeyCreationDate, reportParams.CreationDate);
            var storage = reportParams as RunServerStorageParams;
            if (storage != null)
            {
                parameters.Add(KeyVolumeIds, SimpleSerializer.ToString(storage.VolumeIds));
            }
            var hardware = reportParams as RunDeviceHardwareReportParams;
            if (hardware != null)
            {
                parameters.Add(KeyContainerIds, SimpleSerializer.ToString(hardware.ContainerIds));
            }
            var modules = reportParams as RunModuleListDryRunParams;
            if (modules != null)
            {
                AddDryRun(parameters, modules.BiIdentifier, modules.AddedLayerIdentifiers, modules.RemovedLayerIdentifiers, modules.CvdIds);
            }
            var programs = reportParams as RunProgramListDryRunReportParams;
            if (programs != null)
            {
                AddDryRun(parameters, programs.BiIdentifier, programs.AddedLayerIdentifiers, programs.RemovedLayerIdentifiers, programs.CvdIds);
            }
            var template = reportParams as RunSystemReportFromTemplateParams;
            if (template != null)
            {
                parameters.Add(KeyTemplateGuid, template.TemplateGuid);
            }
            var cvdIntegrity = reportParams as RunCvdIntegrityReportParams;
            if (cvdIntegrity != null)
            {
                parameters.Add(KeyCvdIds, cvdIntegrity.CvdId);
                parameters.Add(KeyIntegrityMode, (int)cvdIntegrity.IntegrityMode);
                parameters.Add(KeyTopLayerOnly, cvdIntegrity.TopLayerOnly);
            }
            var layerIntegrity = reportParams as RunLayerIntegrityReportParams;
            if (layerIntegrity != null)
            {
                parameters.Add(KeyBiIdentifier, layerIntegrity.LayerId);
                parameters.Add(KeyVolumeId, layerIntegrity.VolumeId);
            }
            return SimpleSerializer.EncodeParameters(parameters);
        }

        private static void AddDryRun(IDictionary<string, object> parameters, ImageIdentifier biIdentifier, IList<ImageIdentifier> added, IList<ImageIdentifier> removed, IList<PvdId> cvdIds)
        {
            parameters.Add(KeyBiIdentifier, biIdentifier);
            parameters.Add(KeyAddedLayers, SimpleSerializer.ToString(added));
            parameters.Add(KeyRemovedLayers, SimpleSerializer.ToString(removed));
            parameters.Add(KeyCvdIds, SimpleSerializer.ToString(cvdIds));
        }

        public static RunReportSerializableState Deserialize(string data)
        {
            var state = new RunReportSerializableState();
            var p = state.DeserializeCommon(data);
            state.reportId = new ReportId(long.Parse(p[KeyReportId]));
            string name = p[KeyName], user = p[KeyUser], created = p[KeyCreationDate];
            switch ((ReportType)int.Parse(p[KeyReportType]))
            {
                case ReportType.StorageReport:
                    state.reportParams = new RunServerStorageParams(name, user, created, List(p[KeyVolumeIds], int.Parse));
                    break;
                case ReportType.DeviceHardwareReport:
                    state.reportParams = new RunDeviceHardwareReportParams(name, user, created, List(p[KeyContainerIds], ContainerId.Parse));
                    break;
                case ReportType.BIUpdateDryRunModuleLevel:
                    state.reportParams = new RunModuleListDryRunParams(name, user, created, Image(p[KeyBiIdentifier]),
                        List(p[KeyAddedLayers], ImageIdentifier.Parse), List(p[KeyRemovedLayers], ImageIdentifier.Parse), List(p[KeyCvdIds], PvdId.Parse));
                    break;
                case ReportType.BIUpdateDryRunProgramLevel:
                    state.reportParams = new RunProgramListDryRunReportParams(name, user, created, Image(p[KeyBiIdentifier]),
                        List(p[KeyAddedLayers], ImageIdentifier.Parse), List(p[KeyRemovedLayers], ImageIdentifier.Parse), List(p[KeyCvdIds], PvdId.Parse));
                    break;
                case ReportType.SystemTemplateReport:
                    state.reportParams = new RunSystemReportFromTemplateParams(name, user, created, new Guid(p[KeyTemplateGuid]));
                    break;
                case ReportType.CvdIntegrityReport:
                    state.reportParams = new RunCvdIntegrityReportParams(name, user, created, PvdId.Parse(p[KeyCvdIds]),
                        (CvdIntegrityMode)int.Parse(p[KeyIntegrityMode]), bool.Parse(p[KeyTopLayerOnly]));
                    break;
                case ReportType.LayerIntegrityReport:
                    state.reportParams = new RunLayerIntegrityReportParams(ImageIdentifier.Parse(p[KeyBiIdentifier]), int.Parse(p[KeyVolumeId]), name, user, created);
                    break;
                default:
                    throw new FormatException("No report parameters for report type " + p[KeyReportType]);
            }
            return state;
        }

        private static IList<T> List<T>(string text, Func<string, T> parse)
        {
            return string.IsNullOrEmpty(text) ? new List<T>() : SimpleSerializer.FromString(text).Select(parse).ToList();
        }

        private static ImageIdentifier Image(string text)
        {
            return string.IsNullOrEmpty(text) ? null : ImageIdentifier.Parse(text);
        }
    }
}
