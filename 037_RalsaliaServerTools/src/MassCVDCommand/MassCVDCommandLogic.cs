/*
 * Runs one bulk command (delete CVD, delete archive, or archive) over a list of CVD IDs against an
 * admin API. SetParams must run first: it stores the parameters, prints them, and opens and tests
 * the API connection, wrapping any failure in an exception that names the server. Go then pages
 * through all archived CVDs into a set, asks the server which of the requested IDs exist, and
 * walks that list, sending one command per CVD and sleeping the configured interval after each.
 * Per-CVD failures are caught and logged to the console and, when a path was given, to the error
 * file, so one bad CVD does not stop the run; successes go to the processed file.
 */
namespace Ralsalia.Server.Tools.MassCVDCommand
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Tools.Common;

    public class MassCVDCommandLogic
    {
        /// <summary>
        /// Page size used by IterateOverPages when listing archived CVDs; GetExistingCVDs does not
        /// set a page size.
        /// </summary>
        private const int ListPageSize = 200;
        /// <summary>
        /// Sentinel for an optional file path that was not supplied; ShouldAddtoFile and
        /// WriteInputValues compare against it to skip the file or print None.
        /// </summary>
        private const string NotEnteredFilePath = "";
        private const int MillisecondsInSecond = 1000;

        /// <summary>
        /// Filled by CreateArchiveCvdList before any command runs; ValidateArchiveMode checks
        /// membership in it to tell archive CVDs from live ones.
        /// </summary>
        private HashSet<PvdId> archivedCvdIds;
        private IAdminApi mirageAdminApi;
        private MassCVDCommandType commandType;
        private string errorCVDListPath;
        private string processedCVDListPath;
        private int commandIntervalInSeconds;
        private bool isDryRun;
        private List<PvdId> fileCvdIds;
        /// <summary>
        /// The requested IDs that the server reported as existing; Go iterates this list, not
        /// fileCvdIds.
        /// </summary>
        private List<PvdId> existingCVDIds;

        public void SetParams(MassCVDCommandParams param)
        {
            this.isDryRun = param.isDryRun;
            this.commandType = param.commandType;
            this.fileCvdIds = param.cvdIds;
            this.errorCVDListPath = param.errorCVDListPath;
            this.processedCVDListPath = param.processedCVDListPath;
            this.commandIntervalInSeconds = param.commandIntervalInSeconds;

            // Fields are assigned first because WriteInputValues reads them, including the count
            // of fileCvdIds.
            this.WriteInputValues(param.serverAddress);

            try
            {
                this.LogConsole(string.Format("Connecting to Mirage API at: {0}", param.serverAddress));

                this.mirageAdminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(param.serverAddress));
                // Any cheap call proves the proxy can reach the server; a failure here is wrapped
                // below so the caller sees which address failed.
                this.TestApiConnection();
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception.
                Exception ex = new Exception("Could not connect to API at " + param.serverAddress, e);
                throw ex;
            }
        }

        private void TestApiConnection()
        {
            this.mirageAdminApi.GetServerVersion();
        }

        private void WriteInputValues(string serverAddress)
        {
            Console.WriteLine("Received parameters:");
            Console.WriteLine("     Server address:       " + serverAddress);
            Console.WriteLine("     Command Type:         " + this.commandType);
            Console.WriteLine("     Error CVD File:       " + (this.errorCVDListPath == NotEnteredFilePath ? "None" : this.errorCVDListPath));
            Console.WriteLine("     Processed CVD File:   " + (this.processedCVDListPath == NotEnteredFilePath ? "None" : this.processedCVDListPath));
            Console.WriteLine("     Command interval:     " + this.commandIntervalInSeconds);
            Console.WriteLine("     Dry Run:              " + this.isDryRun);
            Console.WriteLine("     # of CVDs to process: " + this.fileCvdIds.Count);
        }

        public void Go()
        {
            // The archive set must be built before the loop, since ChooseCommand validates each
            // CVD against it.
            this.CreateArchiveCvdList();
            this.CreateExistingCvdList();

            // Empty when none of the requested IDs exist on the server; each missing one has
            // already been logged by ValidateCVDs.
            if (this.existingCVDIds.Count == 0)
            {
                this.LogConsole("No CVDs found, exiting...");
                return;
            }

            foreach (var cvdId in this.existingCVDIds)
            {
                this.LogConsole(string.Format("Performing command {0} on {1}", this.commandType, cvdId));

                // In a dry run each CVD is still logged and the interval still waited; only the
                // API call is skipped.
                if (!this.isDryRun)
                {
                    this.ChooseCommand(cvdId);
                }

                // Sleeps after every CVD, the last included; e.g. 50 CVDs at 3 seconds wait 150
                // seconds in total.
                Thread.Sleep(this.commandIntervalInSeconds * MillisecondsInSecond);
            }
        }

        private void CreateArchiveCvdList()
        {
            // Lazy sequence: pages are fetched only when the HashSet constructor below enumerates
            // it.
            var archivedCvdInfos = this.IterateOverPages(
                page => this.mirageAdminApi.NextArchivedPvds(page));

            var archivedCvdIds =
                archivedCvdInfos.Select(
                    cvdinfo => cvdinfo.PvdId);
            this.archivedCvdIds = new HashSet<PvdId>(archivedCvdIds);
        }

        private void ChooseCommand(PvdId cvdId)
        {
            try
            {
                // Each case first checks the CVD's archive state against the command; a mismatch
                // throws ArgumentException, caught below, so the CVD is logged as skipped and not
                // touched.
                switch (this.commandType)
                {
                    // DeleteCVD and DeleteArchive send the same RemovePvds call; only the required
                    // archive state differs.
                    case MassCVDCommandType.DeleteCVD:
                        this.ValidateArchiveMode(cvdId, false);
                        this.mirageAdminApi.RemovePvds(new List<PvdId>() { cvdId });
                        break;
                    case MassCVDCommandType.DeleteArchive:
                        this.ValidateArchiveMode(cvdId, true);
                        this.mirageAdminApi.RemovePvds(new List<PvdId>() { cvdId });
                        break;
                    case MassCVDCommandType.ArchiveCVD:
                        this.ValidateArchiveMode(cvdId, false);
                        this.mirageAdminApi.ArchiveCvd(new List<PvdId>() { cvdId });
                        break;
                    default:
                        // Caught by the general handler below, so an unknown type is logged for
                        // each CVD and the loop in Go continues.
                        throw new Exception("Unrecognized command type");
                }

                LogSuccess(cvdId);
            }
            catch (ArgumentException e)
            {
                // Messages from ValidateArchiveMode already contain the CVD ID, so they are logged
                // as is.
                LogError(e.Message);
            }
            catch (FaultException<ManagementServerFaultCode> e)
            {
                // Server faults carry their codes in the detail, logged together with the CVD ID.
                var majorCode = e.Detail.MajorCodeString;
                var minorCode = e.Detail.MinorCodeString;

                this.LogError(string.Format("{0} - {1} - {2}", cvdId, majorCode, minorCode));
            }
            catch (Exception e)
            {
                this.LogError(string.Format("{0} - {1}", cvdId, e.Message));
            }
        }

        private void ValidateArchiveMode(PvdId cvdId, bool shouldCvdBeArchive)
        {
            // Example: DeleteArchive on an ID absent from archivedCvdIds throws in the first
            // branch; DeleteCVD or ArchiveCVD on an ID present in it throws in the second.
            if (shouldCvdBeArchive && !this.IsArchiveCvd(cvdId))
            {
                throw new ArgumentException(string.Format("{0} is not an archive CVD, skipping...", cvdId));
            }
            else if (!shouldCvdBeArchive && this.IsArchiveCvd(cvdId))
            {
                throw new ArgumentException(string.Format("{0} is an archive CVD, skipping...", cvdId));
            }
        }

        private bool IsArchiveCvd(PvdId checkedCvdId)
        {
            return this.archivedCvdIds.Contains(checkedCvdId);
        }

        private void LogError(string message)
        {
            this.LogConsole(message);
            // Errors reach the file only when an error path was given; the console always gets
            // them.
            if (ShouldAddtoFile(this.errorCVDListPath))
            {
                MassCVDCommandUtils.AddMessageToFile(message, this.errorCVDListPath);
            }
        }

        private void LogSuccess(PvdId cvdId)
        {
            this.LogConsole("Success");
            if (ShouldAddtoFile(this.processedCVDListPath))
            {
                // The processed file receives just the ID, one per line.
                MassCVDCommandUtils.AddMessageToFile(cvdId.ToString(), this.processedCVDListPath);
            }
        }

        private void LogConsole(string message)
        {
            // Every console line is prefixed with the local date and time.
            Console.WriteLine(string.Format("{0} {1}", DateTime.Now, message));
        }

        private static bool ShouldAddtoFile(string path)
        {
            return path != NotEnteredFilePath;
        }

        private void CreateExistingCvdList()
        {
            this.LogConsole("Looking for CVDs");
            var filters = this.CreateFilters();

            this.existingCVDIds = this.GetExistingCVDs(filters);

            // Must follow the assignment above, since it compares the input list against
            // existingCVDIds.
            this.ValidateCVDs();
        }

        private void ValidateCVDs()
        {
            foreach (var fileCvdId in this.fileCvdIds)
            {
                // Linear search for each input ID; IDs the server did not return are written to
                // the error log, not thrown.
                if (!this.existingCVDIds.Any(cvdId => fileCvdId.Equals(cvdId)))
                {
                    this.LogError(string.Format("Cannot find CVD {0}", fileCvdId));
                }
            }
        }

        private List<PvdId> GetExistingCVDs(List<FilterDescription> filters)
        {
            var res = new List<PvdId>();
            // One equality filter per requested ID joined with Or, so the server returns only
            // requested CVDs that exist.
            var page = new PageProperties { Filter = FilterExpressions.Or(filters.ToArray()) };

            QueryPage<ManagementCvdInfo> queryRes;
            do
            {
                queryRes = this.mirageAdminApi.NextPvds(page);
                res.AddRange(queryRes.Elements.Select(cvdInfo => cvdInfo.PvdId));
                // The page index is advanced after each page until the server reports no further
                // page.
                page.PageIndex += 1;
            }
            while (queryRes.NextPageAvailable);

            return res;
        }

        private List<FilterDescription> CreateFilters()
        {
            var filters = new List<FilterDescription>(this.fileCvdIds.Count);
            foreach (var cvdId in this.fileCvdIds)
            {
                // Filters match the CVD_ID property against the numeric Id of each input entry.
                filters.Add(new FilterDescription(ElementProperties.CVD_ID, QueryFilterOperator.Eq, cvdId.Id));
            }

            return filters;
        }

        /// <summary>
        /// Iterator that requests pages numbered from 1 with ListPageSize items each, yields items
        /// as they arrive, and stops after the first page that reports no next page. Being lazy,
        /// each page is requested only when the caller enumerates that far.
        /// </summary>
        public IEnumerable<T> IterateOverPages<T>(Func<PageProperties, QueryPage<T>> call)
        {
            for (var page = 1; ; ++page)
            {
                var properties = new PageProperties(null, null, page, ListPageSize);
                var q = call(properties);
                foreach (var item in q.Elements)
                {
                    yield return item;
                }

                if (!q.NextPageAvailable)
                {
                    break;
                }
            }
        }
    }
}
