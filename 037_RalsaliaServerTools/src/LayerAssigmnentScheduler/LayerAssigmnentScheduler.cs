/*
 * Rolls one base layer or app layer out to every device in a named collection on a management
 * server, keeping at most a set number of assignments in progress at once. The constructor parses
 * and checks the command line. Go then connects, resolves the collection, and enters a polling
 * loop. Each round pages through the collection's devices and ends the loop once the number of
 * devices whose actual identifier equals layerId matches the collection size. Otherwise it counts
 * devices with the layer pending, starts new assignments to fill the gap up to
 * concurrentAssignments, and sleeps. The baseLayer flag selects which identifier pair, base image
 * or app layer, every filter compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using FilterExpressions = Ralsalia.Common.Filter.FilterExpressions;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.LayerAssigmnentScheduler
{
    [PublicTool]
    class LayerAssigmnentScheduler
    {
        /// <summary>
        /// Minutes slept between polling rounds in StartAssigment; the sleep also follows the final
        /// start, before the next completion check.
        /// </summary>
        private const int TimeDelay = 2;
        private string serverAddress;
        private int concurrentAssignments;
        private string collection;
        private ImageIdentifier layerId;
        private bool baseLayer;
        private bool appLayer;

        private IAdminApi adminApi;
        private CollectionInfo collectionInfo;
        private List<PvdId> assignedPvds;

        private LayerAssigmnentScheduler(string[] args)
        {
            serverAddress = null;
            // -1 marks the option as not given, and ParamsSanity rejects it; an explicit
            // "-concurrentAssignments -1" is therefore also reported as missing.
            concurrentAssignments = -1;
            collection = null;
            layerId = null;
            baseLayer = false;
            appLayer = false;
            // Refilled each round with the devices that already have the layer.
            assignedPvds = new List<PvdId>();
            // Parsing and checking finish before Go runs, so a bad command line raises
            // SyntaxException before any server connection is attempted.
            ParseArguments(args.ToList());
            ParamsSanity();
        }

        /// <summary>
        /// Returns 0 on success and also after a SyntaxException, where the message and the usage
        /// text are printed. Any other exception is printed in full and gives -1, including a
        /// FormatException from a non-numeric concurrency value.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                new LayerAssigmnentScheduler(args).Go();
            } 
            catch (SyntaxException ex)
            {
                Console.Out.WriteLine(ex.Message);
                Usage();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine(ex);
                return -1;
            }

            return 0;
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0}", typeof(LayerAssigmnentScheduler).Name);
            Console.Out.WriteLine("\t-serverAddress [Management Server Address]");
            Console.Out.WriteLine("\t-concurrentAssignments [number of concurrent layer assignments]");
            Console.Out.WriteLine("\t-collection [collection name]");
            Console.Out.WriteLine("\t-layerId [id (major.minor)]");
            Console.Out.WriteLine("\t-baseLayer \tflag if assigning a base layer");
            Console.Out.WriteLine("\t-appLayer \tflag if assigning an app layer");
        }

        private void Go()
        {
            // Order matters: adminApi must exist before GetCollection, and collectionInfo must be
            // set before any paging call that uses its CollectionId.
            adminApi = Utils.ConnectToServer(serverAddress, Console.Out);
            GetCollection();
            StartAssigment();
        }

        /// <summary>
        /// Each round tops up in-flight work to the limit. For example, with a limit of 10 and 4
        /// devices pending, 6 new assignments start; with 10 or more pending, nothing starts that
        /// round.
        /// </summary>
        private void StartAssigment()
        {
            while (!FinishedAssigment())
            {
                int alreadyAssigned = GetAlreadyAssigned();
                if (alreadyAssigned < concurrentAssignments)
                {
                    StartAssigment(concurrentAssignments - alreadyAssigned);
                }
                Thread.Sleep(TimeSpan.FromMinutes(TimeDelay));
            }
            Console.Out.WriteLine("Done assigning layer to collection: '{0}'", collection);
        }

        /// <summary>
        /// Counts devices whose pending identifier equals layerId across all pages, 50 per page.
        /// The do-while always fetches at least one page and stops once PageIndex passes the
        /// PageCount reported by the most recent page.
        /// </summary>
        private int GetAlreadyAssigned()
        {
            int alreadyDownloadedCount = 0;
            PageProperties pageProperties = new PageProperties { PageSize = 50 };
            pageProperties = AddFilter(pageProperties);

            QueryPage<ManagementCvdInfo> collectionCvds;
            IEnumerable<PvdId> alreadyAssignedPvds;
            do
            {
                collectionCvds = adminApi.NextCollectionCvds(collectionInfo.CollectionId, pageProperties);
                alreadyAssignedPvds = GetAlreadyAssigned(collectionCvds);
                alreadyDownloadedCount += alreadyAssignedPvds.Count();
                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= collectionCvds.PageCount);
            Console.Out.WriteLine("{0} found {1} Cvds which are currently downloading", DateTime.Now, alreadyDownloadedCount);
            return alreadyDownloadedCount;
        }

        /// <summary>
        /// Returns the same PageProperties object with its sort set to pending base image name,
        /// descending. Its Filter property is left unchanged. All three scans in this class go
        /// through it.
        /// </summary>
        private PageProperties AddFilter(PageProperties pageProperties)
        {
            var andFilter = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                andFilter.FilterExpressions.Add(pageProperties.Filter);
            }

            pageProperties.SortDescription = new SortDescription(ElementProperties.CVD_PENDING_BASE_IMAGE_NAME, ElementsOrder.DESCENDING);

            return pageProperties;
        }

        private IEnumerable<PvdId> GetAlreadyAssigned(QueryPage<ManagementCvdInfo> collectionCvds)
        {
            // Uses PendingBaseImageIdentifier for base layers and PendingLayerIdentifier for app
            // layers. Only devices where layerId equals the pending value are counted.
            return
                collectionCvds.Elements.Where(
                    cvdInfo => baseLayer ? layerId.Equals(cvdInfo.PendingBaseImageIdentifier) : 
                                           layerId.Equals(cvdInfo.PendingLayerIdentifier)).Select(
                        cvdInfo => cvdInfo.PvdId);
        }

        /// <summary>
        /// Refills assignedPvds with devices whose actual, installed identifier equals layerId,
        /// reading 200 per page. It reports completion when that count equals
        /// CountCollectionElements. For example, 120 matches in a 120-device collection returns
        /// true, while 119 returns false and starts another round.
        /// </summary>
        private bool FinishedAssigment()
        {
            assignedPvds.Clear();
            PageProperties pageProperties = AddFilter(new PageProperties { PageSize = 200 });
            QueryPage<ManagementCvdInfo> collectionCvds;
            do
            {
                collectionCvds = adminApi.NextCollectionCvds(collectionInfo.CollectionId, pageProperties);
                assignedPvds.AddRange(collectionCvds.Elements.Where(
                    cvdInfo => baseLayer ? layerId.Equals(cvdInfo.ActualBaseImageIdentifier) :
                                           layerId.Equals(cvdInfo.ActualLayerIdentifier)).Select(cvdInfo => cvdInfo.PvdId));
                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= collectionCvds.PageCount);
            return adminApi.CountCollectionElements(collectionInfo.CollectionId) == assignedPvds.Count;
        }

        /// <summary>
        /// Collects candidates page by page and stops early once at least cvdsToAssign have been
        /// found or the pages run out. It then takes the first min(cvdsToAssign, found). For
        /// example, if 6 are needed and the first page yields 15, only one page is read and the
        /// first 6 are assigned.
        /// </summary>
        private void StartAssigment(int cvdsToAssign)
        {
            PageProperties pageProperties = new PageProperties { PageSize = 200 };

            pageProperties = AddFilter(pageProperties);

            List<ManagementCvdInfo> startAssignmentCanidatesList = new List<ManagementCvdInfo>();
            QueryPage<ManagementCvdInfo> collectionCvds;
            do
            {
                collectionCvds = adminApi.NextCollectionCvds(collectionInfo.CollectionId, pageProperties);
                startAssignmentCanidatesList.AddRange(GetStartAssignmentCanidates(collectionCvds));
                pageProperties.PageIndex++;
            } while (pageProperties.PageIndex <= collectionCvds.PageCount && startAssignmentCanidatesList.Count < cvdsToAssign);

            // Without this clamp, GetRange would throw when fewer candidates exist than were
            // requested.
            cvdsToAssign = Math.Min(cvdsToAssign, startAssignmentCanidatesList.Count);

            var cvdsToAssignList = startAssignmentCanidatesList.GetRange(0, cvdsToAssign);

            AssignLayer(cvdsToAssignList);
        }

        /// <summary>
        /// Makes one API call per device, each with a one-element list. Base layers go through
        /// AssignBi. App layers go through UpdateAppLayers, adding layerId with an empty removal
        /// list. The log line is written only after every call returns, so an exception skips it
        /// and propagates to Main.
        /// </summary>
        private void AssignLayer(List<ManagementCvdInfo> cvdsToAssignList)
        {
            foreach (List<PvdId> pvdIds in cvdsToAssignList.Select(cvd => new List<PvdId> { cvd.PvdId }))
            {
                if (baseLayer)
                {
                    adminApi.AssignBi(pvdIds, null, layerId, false);
                }
                else
                {
                    adminApi.UpdateAppLayers(pvdIds, null, new List<ImageIdentifier> { layerId }, new List<ImageIdentifier>(0), false);
                }
            }
            LogAssignment(cvdsToAssignList);
        }

        /// <summary>
        /// A candidate has layerId neither pending nor actual, so devices already in progress or
        /// already finished are not assigned again.
        /// </summary>
        private IEnumerable<ManagementCvdInfo> GetStartAssignmentCanidates(QueryPage<ManagementCvdInfo> collectionCvds)
        {
            return collectionCvds.Elements.Where(
                    cvdInfo => baseLayer ? !layerId.Equals(cvdInfo.PendingBaseImageIdentifier) && !layerId.Equals(cvdInfo.ActualBaseImageIdentifier) : 
                                           !layerId.Equals(cvdInfo.PendingLayerIdentifier) && !layerId.Equals(cvdInfo.ActualLayerIdentifier));
        }

        /// <summary>
        /// Writes the device ids separated by commas, leaving a trailing comma. An empty list
        /// prints only the prefix.
        /// </summary>
        private void LogAssignment(List<ManagementCvdInfo> assignedCvds)
        {
            StringBuilder sb = new StringBuilder("Assigning layer to: ");
            foreach (ManagementCvdInfo manageCvdInfo in assignedCvds)
            {
                sb.Append(manageCvdInfo.PvdId + ",");
            }
            Console.Out.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Matches the collection name case-insensitively. Single throws InvalidOperationException
        /// for no match and for several matches, and both cases are reported as not found together
        /// with the list of names. The plain Exception thrown here makes Main print it and return
        /// -1.
        /// </summary>
        private void GetCollection()
        {
            // What collections I have
            IList<CollectionInfo> collections = adminApi.ListAllCollections();

            // Filter the correct collection
            try
            {
                collectionInfo =
                    collections.Single(col => String.Compare(col.Name, collection, true) == 0);
            }
            catch (InvalidOperationException)
            {
                StringBuilder errBuilder = new StringBuilder(string.Format("Failed to find collection: '{0}'", collection));
                errBuilder.AppendLine("Candidates are:");
                foreach (var col in collections)
                {
                    errBuilder.Append("'" + col.Name + "'").Append(",");
                }
                throw new Exception(errBuilder.ToString());
            }
        }

        /// <summary>
        /// Requires all four valued options and exactly one of -baseLayer and -appLayer.
        /// </summary>
        private void ParamsSanity()
        {
            if (serverAddress == null)
            {
                throw new SyntaxException("Missing parameter: serverAddress");
            }
            if (concurrentAssignments == -1)
            {
                throw new SyntaxException("Missing parameter: concurrentAssignments");
            }
            if (collection == null)
            {
                throw new SyntaxException("Missing parameter: collection");
            }
            if (layerId == null)
            {
                throw new SyntaxException("Missing parameter: layerId");
            }
            if (baseLayer && appLayer)
            {
                throw new SyntaxException("Both baseLayer and appLayer was used");
            }
            if (!baseLayer && !appLayer)
            {
                throw new SyntaxException("Neither baseLayer nor appLayer was used");
            }
        }

        /// <summary>
        /// Pops the first token; an option given as the last token with no value raises
        /// SyntaxException.
        /// </summary>
        private string RemoveFirstArgument(List<string> argsList)
        {
            if (argsList.Count == 0)
            {
                throw new SyntaxException("Missing argument");
            }
            string arg = argsList[0];
            argsList.RemoveAt(0);
            return arg;
        }

        /// <summary>
        /// Option names match case-insensitively after lowercasing and passing through
        /// FixScpecialCharacters. A repeated option overwrites its earlier value.
        /// </summary>
        private void ParseArguments(List<string> argsList)
        {
            while (argsList.Count > 0)
            {
                string arg = RemoveFirstArgument(argsList);
                switch (ToolsEntryPoint.FixScpecialCharacters(arg.ToLowerInvariant()))
                {
                    case "-serveraddress":
                        serverAddress = RemoveFirstArgument(argsList);
                        break;
                    case "-concurrentassignments":
                        concurrentAssignments = Convert.ToInt32(RemoveFirstArgument(argsList));
                        break;
                    case "-collection":
                        collection = RemoveFirstArgument(argsList);
                        break;
                    case "-layerid":
                        layerId = GetLayerID(argsList);
                        break;
                    case "-baselayer":
                        baseLayer = true;
                        break;
                    case "-applayer":
                        appLayer = true;
                        break;
                    default:
                        throw new SyntaxException(string.Format("Unexpected parameter: {0}", arg));
                }
            }
        }

        private ImageIdentifier GetLayerID(List<string> argsList)
        {
            string layerString = RemoveIdArguments(argsList);
            return ImageIdentifier.Parse(layerString);
        }

        /// <summary>
        /// The layer id may span several tokens. Every following token up to the next one starting
        /// with "-" is joined with a trailing space each, so "-layerId 3.1 -appLayer" yields "3.1 "
        /// for ImageIdentifier.Parse.
        /// </summary>
        private string RemoveIdArguments(List<string> argsList)
        {
            StringBuilder layerStringBuilder = new StringBuilder();
            while (argsList.Count > 0 && !argsList[0].StartsWith("-"))
            {
                layerStringBuilder.Append(RemoveFirstArgument(argsList)).Append(" ");
            }
            return layerStringBuilder.ToString();
        }
    }
}
