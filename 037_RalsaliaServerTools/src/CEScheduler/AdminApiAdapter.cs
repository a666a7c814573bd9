/*
 * Wraps a remote admin API for the scheduler. It finds CVDs by connection state, pairs each one
 * with the server of its container, and blocks or allows network operations while marking device
 * comments. Every query goes through IterateOverPages, which walks result pages lazily, so each
 * public list method forces all pages with ToList. SuspendDevices and ResumeDevices mirror each
 * other: each swaps one comment marker for the other on every listed device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Common.Filter;
using static Ralsalia.Server.Tools.CEScheduler.CEScheduler;

namespace Ralsalia.Server.Tools.CEScheduler
{
    /// <summary>
    /// Settings for the scheduler: the adapter to call, two upload counts, two flags and two weight
    /// tables keyed by PvdId; nothing here checks that they agree with each other.
    /// </summary>
    public class CESchedulerParams
    {
        public IAdminApiAdapter api;
        public int targetCvdsUploading;
        public int maxCvdsUploading; 
        public bool calcForVolume; //if TRUE -> calculate per volume other wise per server
        public bool calcForServer;
        public Dictionary<PvdId, int> weightTableParam;
        public Dictionary<PvdId, int> shortDisconnectWeight;
    }


    public class AdminApiAdapter : IAdminApiAdapter
    {
        /// <summary>
        /// Number of elements requested per page; with 1200 matches IterateOverPages asks for pages
        /// 1, 2 and 3 and gets 500, 500 and 200.
        /// </summary>
        private const int ListPageSize = 500;

        private readonly IAdminApi api;

        public AdminApiAdapter(string serverAddress)
        {
            // The address goes through NetUtils.ConstructMgmtAddress before the proxy is built;
            // that one proxy serves every later call on this adapter.
            var connString = NetUtils.ConstructMgmtAddress(serverAddress);
            api = new AdminApiProxy(connString);
        }

        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            return api.NextPvds(pageProperties);
        }

        public void SuspendDevices(IList<ContainerId> containers, List<CvdInfoWithWeight> cvdList)
        {
            // Network operations are blocked for all given containers in one call before any
            // comment is touched, so a failure while updating comments leaves the devices already
            // blocked.
            api.AllowNetworkOperations(containers, false);
            string comment;

            foreach(var cvd in cvdList)
            {
                comment = cvd.cvdInfo.Comment ?? String.Empty;

                if (comment.Contains(CEScheduler.commentResumed))
                {
                    // Replace strips every copy of the resumed marker, so for a comment "x" plus
                    // the resumed marker the result is "x" plus the suspend marker; a null comment
                    // was turned into an empty string above so these checks work.
                    comment = comment.Replace(CEScheduler.commentResumed, "");
                }

                if (!comment.Contains(CEScheduler.commentSuspend))
                {
                    comment = comment + CEScheduler.commentSuspend;
                    // The server is written only when the suspend marker had to be appended; a
                    // comment that already carries it costs no API call.
                    api.UpdateCvdComment(cvd.cvdInfo.PvdId, comment);
                }
            }
        }

        public void ResumeDevices(IList<ContainerId> containers, List<CvdInfoWithWeight> cvdList)
        {
            // Network operations are allowed first; then each comment loses the suspend marker and
            // gains the resumed marker, which is saved only when it was missing.
            api.AllowNetworkOperations(containers, true);
            string comment;
            foreach (var cvd in cvdList)
            {
                comment = cvd.cvdInfo.Comment ?? String.Empty;
                if (comment.Contains(CEScheduler.commentSuspend))
                {
                    comment = comment.Replace(CEScheduler.commentSuspend, "");
                }

                if (!comment.Contains(CEScheduler.commentResumed))
                {
                    comment = comment + CEScheduler.commentResumed;
                    api.UpdateCvdComment(cvd.cvdInfo.PvdId, comment);
                }
            }
        }

        public List<ManagementCvdInfo> GetAllConnectedUploadingCvds()
        {
            return GetUploadingCvdList(true);
        }

        /// <summary>
        /// bWorking true selects devices that are Connected with state 16385; false selects
        /// ConnectedSuspended devices with state 19. Both conditions must hold.
        /// </summary>
        private FilterExpression CreateCvdFilterExpression(bool bWorking)
        {
            var Valid_State_filter  = FilterExpressions.Or(new FilterDescription(ElementProperties.CVD_CONTAINER_CLIENT_STATUS, QueryFilterOperator.Eq, new ContainerServiceStatusInfo { State = 16385 }));
            var Bad_State_filter = FilterExpressions.Or(new FilterDescription(ElementProperties.CVD_CONTAINER_CLIENT_STATUS, QueryFilterOperator.Eq, new ContainerServiceStatusInfo { State = 19 }));
            
            var compositeState_On_filter = FilterExpressions.Or();
            compositeState_On_filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_CONTAINER_CONNECTION_STATE, QueryFilterOperator.Eq, ContainerCompositeState.Connected));

            var compositeState_Off_filter = FilterExpressions.Or();
            compositeState_Off_filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_CONTAINER_CONNECTION_STATE, QueryFilterOperator.Eq, ContainerCompositeState.ConnectedSuspended));


            // The empty FilterDescription array adds no conditions of its own; the chosen pair of
            // single-entry Or expressions is all that is matched.
            return FilterExpressions.And(new FilterDescription[0], bWorking ?
                                                    new FilterExpression[] { compositeState_On_filter, Valid_State_filter } : 
                                                    new FilterExpression[] { compositeState_Off_filter, Bad_State_filter});
        }

        private List<ManagementCvdInfo> GetUploadingCvdList(bool bWorking)
        {
            var filter = CreateCvdFilterExpression(bWorking);
            
            // ToList drives the lazy page iterator to the end, so every matching page is fetched
            // before the count is logged.
            List<ManagementCvdInfo> machines = IterateOverPages((PageProperties pageProperties) =>
                        api.NextPvds(pageProperties), filter).ToList();

            CEScheduler.Logger.InfoFormat("GetUploadingCvdList Found {0} CVD's that are {1}", machines.Count, bWorking ? "Uploading" : "Suspended");
            return machines;
        }

        public List<CvdInfoWithServer> AddCvdServerId(IEnumerable<ManagementCvdInfo> cvdList)
        {   
            // The input is materialised once because it is used twice: for the container ID filter
            // and for the join.
            var machines = cvdList.ToList();
            var filter = CreateFilterForDevicesByCvdId(machines);

            List<ContainerInfo> servers = IterateOverPages((PageProperties pageProperties) =>
                        api.NextContainers(ContainerType.Assigned, pageProperties),
                                        filter).ToList();


            //Create ONE list that matches each cvd to its server
            var combineCvdVolume = from p in machines
                                   join s in servers on p.ContainerId equals s.ContainerId
                                   select new CvdInfoWithServer { cvdInfo = p, serverId = s.ServerID };

            // The join is an inner join on ContainerId: a CVD whose container was not returned is
            // dropped, and a CVD matching several containers appears once per match.
            return combineCvdVolume.ToList();
        }

        private FilterExpression CreateFilterForDevicesByCvdId(IEnumerable<ManagementCvdInfo> cvdList)
        {
            var containersFilter = FilterExpressions.Or();
            containersFilter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CONTAINER_ID, QueryFilterOperator.In, 
                                                                            cvdList.Select(cvd => cvd.ContainerId.Id).Cast<object>().ToArray()));
            return containersFilter;
        }

        private IEnumerable<T> IterateOverPages<T>(Func<PageProperties, QueryPage<T>> call, FilterExpression filter)
        {
            int page = 1;
            do
            {
                // The sort key is the CVD's container ID even when the query is for server
                // containers.
                var curPageProps = new PageProperties(new SortDescription(ElementProperties.CVD_CONTAINER_ID, ElementsOrder.ASCENDING), filter, page, ListPageSize);
                // Because this is an iterator, each page is requested only after the consumer has
                // used up the previous one; the loop ends on the first page whose
                // NextPageAvailable is false, even if that page is empty.
                var queryPage = call(curPageProps);

                foreach (var element in queryPage.Elements)
                {
                    yield return element;
                }

                if (!queryPage.NextPageAvailable)
                {
                    break;
                }

                ++page;
            } while (true);
        }

        public List<ManagementCvdInfo> GetAllConnectedUploadingSuspendedCvds()
        {
            return GetUploadingCvdList(false);
        }
    }
}
