using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    /// <summary>
    /// The program-level dry run of a layer update: which programs the given base layer and app
    /// layers would install, upgrade, downgrade or remove. It runs over CVDs (their current layers
    /// against the new ones), over devices (their programs against the new layers), or over base
    /// images (each against the given one), whichever list is given, and writes the HTML report.
    /// </summary>
    public class ProgramListDryRun : IReporter
    {
        private readonly string name;
        private readonly string user;
        private readonly ImageIdentifier biId;
        private readonly IList<ImageIdentifier> addedAppLayers;
        private readonly IList<ImageIdentifier> removedAppLayers;
        private readonly IList<PvdId> cvdIds;
        private readonly IList<ContainerId> deviceIds;
        private readonly IList<ImageIdentifier> biIds;
        private readonly DateTime creationDate;
        private readonly EnforceStatus enforced;

        public ProgramListDryRun(string name, string user, ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<ContainerId> deviceIds, IList<ImageIdentifier> biIds,
            DateTime creationDate, EnforceStatus enforced)
        {
            this.name = name;
            this.user = user;
            this.biId = biId;
            this.addedAppLayers = addedAppLayers;
            this.removedAppLayers = removedAppLayers;
            this.cvdIds = cvdIds;
            this.deviceIds = deviceIds;
            this.biIds = biIds;
            this.creationDate = creationDate;
            this.enforced = enforced;
        }

        private ProgramListReportType ReportType
        {
            get { return cvdIds != null ? ProgramListReportType.CVD : deviceIds != null ? ProgramListReportType.Device : ProgramListReportType.BaseImage; }
        }

        public string GetReportParamDetails()
        {
            var names = new ElementNameUtil(ManagementEnvironment.Storage);
            return biId == null ? string.Empty : names.BiDetails(biId);
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            CreateReport(fileStream, queueStatus, false);
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus, bool plain)
        {
            var report = BuildReport(queueStatus);
            var writer = new StreamWriter(fileStream);
            new HtmlProgramListDryRunReport(report, writer, plain).Build();
            writer.Flush();
        }

        private IProgramListReport BuildReport(IQueueStatus queueStatus)
        {
            var dataToFetch = new ProgramListDataToFetch
            {
                CvdIds = cvdIds,
                ContainerIds = deviceIds,
                LayerIds = biIds,
                BiIdentifier = biId,
                AddedAppLayers = addedAppLayers,
                RemovedAppLayers = removedAppLayers
            };
            int count = cvdIds != null ? cvdIds.Count : deviceIds != null ? deviceIds.Count : biIds != null ? biIds.Count : 0;
            var data = new ProgramListFetchedData { ObjectsToProcess = Enumerable.Range(0, count).Select(i => new ItemContainerForReport()).ToList() };

            ManagementEnvironment.Storage.RunQuery(session =>
            {
                foreach (var fetcher in Fetchers(session))
                {
                    fetcher.Fetch(dataToFetch, data);
                }
                return data;
            });

            var report = new ProgramListReport(data.TargetBi, data.AddedAppLayers.ToArray(), data.RemovedAppLayers.ToArray(), enforced, name, user,
                creationDate, ReportType, OsMismatch(data));
            foreach (var item in data.ObjectsToProcess)
            {
                queueStatus.ThrowIfShouldStop();
                Reporter(report, item, data).Run();
            }
            return report;
        }

        private IEnumerable<IProgramListDataFetcher> Fetchers(NHibernate.ISession session)
        {
            var layerInventories = new CachingLayerMachineInventoryFetcher(ServerEventMajorCode.GENERATE_REPORT_FAIL);
            switch (ReportType)
            {
                case ProgramListReportType.CVD:
                    return new IProgramListDataFetcher[]
                    {
                        new CvdFetcher(session), new LayerFetcher(session), new CvdMachineInventoryFetcher(ServerEventMajorCode.GENERATE_REPORT_FAIL), layerInventories
                    };
                case ProgramListReportType.Device:
                    return new IProgramListDataFetcher[]
                    {
                        new ContainerFetcher(session), new LayerFetcher(session), new ContainerMachineInventoryFetcher(), layerInventories
                    };
                default:
                    return new IProgramListDataFetcher[] { new LayerFetcher(session), layerInventories };
            }
        }

        private ProgramListReporter Reporter(IProgramListReport report, ItemContainerForReport item, ProgramListFetchedData data)
        {
            switch (ReportType)
            {
                case ProgramListReportType.CVD:
                    return new ProgramListReporter(report, item.Cvd.PvdId, item.Cvd.Name, item.ActualBi, item.ActualLayers,
                        Programs(item.ActualBiInventory), item.ActualLayerInventories.Select(Programs).ToList(),
                        Programs(item.DesiredBiInventory), item.DesiredLayerInventories.Select(Programs).ToList(),
                        Programs(item.CvdInventory), item.DesiredBi, item.DesiredLayers, enforced);
                case ProgramListReportType.Device:
                    return new ProgramListReporter(report, item.Container.ContainerId, item.Container.MachineName,
                        Programs(item.DesiredBiInventory), item.DesiredLayerInventories.Select(Programs).ToList(),
                        Programs(item.ContainerInventory), item.DesiredBi, item.DesiredLayers);
                default:
                    return new ProgramListReporter(report, data.TargetBi, item.Layer, Programs(item.DesiredBiInventory), Programs(item.LayerInventory));
            }
        }

        /// <summary>
        /// Base images compared with one of another operating system.
        /// </summary>
        private bool OsMismatch(ProgramListFetchedData data)
        {
            return ReportType == ProgramListReportType.BaseImage && data.TargetBi != null &&
                   data.ObjectsToProcess.Any(item => item.Layer != null && item.Layer.OsVersion != data.TargetBi.OsVersion);
        }

        private static List<AddRemoveProgram> Programs(MachineInventory inventory)
        {
            return inventory == null || inventory.AddRemovePrograms == null
                ? new List<AddRemoveProgram>()
                : inventory.AddRemovePrograms.ToList();
        }
    }
}
