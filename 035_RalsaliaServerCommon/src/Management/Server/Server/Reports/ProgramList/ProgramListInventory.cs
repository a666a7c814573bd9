using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    /// <summary>
    /// The program inventory of CVDs: each program their machine inventories hold, with the CVDs
    /// that hold it, as one HTML page.
    /// </summary>
    public class ProgramListInventory
    {
        private readonly IServerCommonEnvironment environment;
        private readonly string user;
        private readonly DateTime creationDate;
        private readonly IStorage storage;

        public ProgramListInventory(IServerCommonEnvironment environment, string user, DateTime creationDate, IStorage storage)
        {
            this.environment = environment;
            this.user = user;
            this.creationDate = creationDate;
            this.storage = storage;
        }

        public void Run(IList<PvdId> cvdIds, Stream stream)
        {
            var dataToFetch = new ProgramListDataToFetch { CvdIds = cvdIds };
            var data = new ProgramListFetchedData { ObjectsToProcess = cvdIds.Select(id => new ItemContainerForReport()).ToList() };
            storage.RunQuery(session =>
            {
                new CvdFetcher(session).Fetch(dataToFetch, data);
                new CvdMachineInventoryFetcher(ServerEventMajorCode.GENERATE_REPORT_FAIL).Fetch(dataToFetch, data);
                return data;
            });

            var census = new ProgramListCensus(user, creationDate, new ElementNameUtil(environment).CvdListDetails(cvdIds));
            foreach (var item in data.ObjectsToProcess.Where(i => i.CvdInventory != null && i.CvdInventory.AddRemovePrograms != null))
            {
                foreach (var program in item.CvdInventory.AddRemovePrograms)
                {
                    census.Add(program, new ProgramListItem(item.Cvd.PvdId, item.Cvd.Name));
                }
            }

            var writer = new StreamWriter(stream);
            new HtmlProgramListInventory(census, writer).Build();
            writer.Flush();
        }
    }
}
