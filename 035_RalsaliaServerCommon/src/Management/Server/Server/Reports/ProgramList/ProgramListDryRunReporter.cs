using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    /// <summary>
    /// The program-level dry run of a layer update: for each CVD, the programs of its current
    /// layers and of the layers it would get (the new base layer, its app layers with the added
    /// ones and without the removed ones) are compared with the programs the desktop has, through
    /// the fetchers of the program list and ProgramListReporter; the report is written as the HTML
    /// dry-run program report, which its converter hands out as it is.
    /// </summary>
    public class ProgramListDryRunReporter : IReporter
    {
        private readonly IServerCommonEnvironment environment;
        private readonly string reportName;
        private readonly string user;
        private readonly ImageIdentifier biIdentifier;
        private readonly IList<ImageIdentifier> addedLayerIds;
        private readonly IList<ImageIdentifier> removedLayerIds;
        private readonly IList<PvdId> cvdIds;

        public ProgramListDryRunReporter(IServerCommonEnvironment environment, string reportName, string user, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayerIds, IList<PvdId> cvdIds)
        {
            this.environment = environment;
            this.reportName = reportName;
            this.user = user;
            this.biIdentifier = biIdentifier;
            this.addedLayerIds = addedLayerIds ?? new List<ImageIdentifier>();
            this.removedLayerIds = removedLayerIds ?? new List<ImageIdentifier>();
            this.cvdIds = cvdIds;
        }

        public string GetReportParamDetails()
        {
            var util = new ElementNameUtil(environment);
            var details = new StringBuilder();
            if (biIdentifier != null)
            {
                details.Append(util.BiDetails(biIdentifier)).Append(", ");
            }
            string layers = util.ModifiedLayerDetails(addedLayerIds, removedLayerIds);
            if (layers.Length > 0)
            {
                details.Append(layers).Append(", ");
            }
            return details.Append(util.CvdListDetails(cvdIds)).ToString();
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            var toFetch = new ProgramListDataToFetch { CvdIds = cvdIds, BiIdentifier = biIdentifier, AddedAppLayers = addedLayerIds, RemovedAppLayers = removedLayerIds };
            var data = new ProgramListFetchedData { ObjectsToProcess = cvdIds.Select(id => new ItemContainerForReport()).ToList() };
            environment.Storage.RunQuery(session =>
            {
                new CvdFetcher(session).Fetch(toFetch, data);
                new LayerFetcher(session).Fetch(toFetch, data);
                return data;
            });
            new CvdMachineInventoryFetcher(ServerEventMajorCode.GENERATE_REPORT_FAIL).Fetch(toFetch, data);
            new CachingLayerMachineInventoryFetcher(ServerEventMajorCode.GENERATE_REPORT_FAIL).Fetch(toFetch, data);

            var report = new ProgramListReport(data.TargetBi, data.AddedAppLayers.ToArray(), data.RemovedAppLayers.ToArray(), EnforceStatus.NotEnforced,
                reportName, user, DateTime.Now, ProgramListReportType.CVD, false);
            foreach (ItemContainerForReport item in data.ObjectsToProcess)
            {
                queueStatus.ThrowIfShouldStop();
                new ProgramListReporter(report, item.Cvd.PvdId, item.Cvd.Name, item.ActualBi, item.ActualLayers,
                    Programs(item.ActualBiInventory), item.ActualLayerInventories.Select(Programs).ToList(),
                    Programs(item.DesiredBiInventory), item.DesiredLayerInventories.Select(Programs).ToList(),
                    Programs(item.CvdInventory), item.DesiredBi, item.DesiredLayers, EnforceStatus.NotEnforced).Run();
            }
            var writer = new StreamWriter(fileStream, new UTF8Encoding(false));
            new HtmlProgramListDryRunReport(report, writer).Build();
            writer.Flush();
        }

        /// <summary>
        /// An image or desktop whose inventory could not be read has no programs.
        /// </summary>
        private static List<AddRemoveProgram> Programs(MachineInventory inventory)
        {
            return inventory == null || inventory.AddRemovePrograms == null
                ? new List<AddRemoveProgram>()
                : inventory.AddRemovePrograms.ToList();
        }
    }
}
