/*
 * Exposes the actions of a web API controller that list, filter, validate and act on CVD records
 * and their devices. Every action builds a fresh service proxy from webEnvObj and forwards
 * converted identifiers and filters to it. Paging actions adjust the FilterData or status filter
 * on GridParams, turn it into PageProperties and pick NextPvds or NextAllPvds, partly by the
 * session user's role. Bulk actions split the request into normal and reference CVDs and make one
 * proxy call per group that is present. Property lookups run several proxy calls in parallel,
 * merge them into a DeviceProperties object with preset defaults, then drop empty
 * installed-program rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Web.Mvc;
using Web.Common;
using Web.Management.Core.Search;
using Web.Management.Models;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;

namespace Web.Management.Controllers
{
    /// <summary>
    /// All actions share the inherited webEnvObj and logger, and each call to CreateProxy yields
    /// the proxy used for that step only.
    /// </summary>
    public class CvdController : BaseApiController
    {
        /// <summary>
        /// Shared by every request: an And node with one child that compares field 2630 using
        /// operator 0 against ManagementStrings.False(). NextFunctionalCvds either assigns this
        /// very instance to the request or nests it under a new And node, so nothing downstream may
        /// change it in place.
        /// </summary>
        private static readonly FilterData functionalCvdsFilterData = new FilterData
        {
            Field = NewFilterExpressionBuilder.And,
            Children = new[]
            {
                new FilterData
                {
                    Field = 2630,
                    Operator = 0,
                    Value = ManagementStrings.False()
                }
            }
        };

        /// <summary>
        /// Returns one page of CVDs. A missing or empty status filter is replaced with the list for
        /// the current role before the role also chooses which query runs.
        /// </summary>
        [HttpPost]
        public QueryPage<ManagementCvdInfo> NextCvds(GridParams gridParams)
        {
            // Null and a zero-length array are treated alike; a non-empty filter from the client
            // is kept as sent.
            if (gridParams.StatusFilter == null || gridParams.StatusFilter.Length == 0)
            {
                logger.Trace("Next CVDs. 'Status' filter is empty, therefore status filter will be taken by User role");
                gridParams.StatusFilter = GetStatusFilterByUserRole();
            }

            // For a role with no status list, GetStatusFilterByUserRole returns an empty array, so
            // the filter stays empty and the query still runs.
            return GetCvdsByUserRole(gridParams);
        }

        /// <summary>
        /// Passes the paging settings together with the image id, layer status and base-image flag
        /// straight to the proxy, with no filter changes.
        /// </summary>
        [HttpPost]
        public QueryPage<ManagementCvdInfo> NextCvdsFiltedWithBiImage(GridParams gridParams,  int biId, LayerStatus layerStatus, bool isBaseImage)
        {
            logger.TraceFormat("Next Applayer CVDs. BiID: {0}, Layer Status: {1}", biId, layerStatus);
            var result = webEnvObj.CreateProxy().NextBiImageCvds(
                GetPageProperties(gridParams), biId, layerStatus, isBaseImage);
            return result;
        }

        /// <summary>
        /// Adds a filter on field 2411 to the client's filter before paging; see
        /// GetNextCvdsExcludeArchive.
        /// </summary>
        [HttpPost]
        public QueryPage<ManagementCvdInfo> NextCvdsExcludeArchive(GridParams gridParams)
        {
            return GetNextCvdsExcludeArchive(gridParams);
        }

        /// <summary>
        /// Forces the fixed filter onto the request. With a client filter F the result is And(fixed
        /// filter, F), so both must match; without one, the fixed filter alone is used.
        /// </summary>
        [HttpPost]
        public QueryPage<ManagementCvdInfo> NextFunctionalCvds(GridParams gridParams)
        {
            var filter = gridParams.FilterData;
            if (filter != null)
            {
                // A new wrapper is built here instead of adding to Children, which keeps the
                // shared static object unchanged.
                var newFilter = new FilterData
                {
                    Field = NewFilterExpressionBuilder.And,
                    Children = new[]
                    {
                        functionalCvdsFilterData,
                        filter
                    }
                };

                gridParams.FilterData = newFilter;
            }
            else
            {
                gridParams.FilterData = functionalCvdsFilterData;
            }

            return GetNextCvds(gridParams);
        }

        /// <summary>
        /// Pages user-to-CVD rows through HandleUserCvdSearch, then may reorder the returned page
        /// in memory by the users' full names.
        /// </summary>
        [HttpPost]
        public QueryPage<UserCvdQuickSearchInfo> NextUserCvds(GridParams gridParams)
        {
            var properties = GetPageProperties(gridParams);
            logger.TraceFormat("Next User CVDs. Page properties: {0}", properties);
            var result = webEnvObj.CreateProxy().HandleUserCvdSearch(properties);
            // Runs after the search because the user-name ordering is applied here, not by the
            // proxy.
            SortByUserIfNeeded(properties, result);
            return result;
        }

        /// <summary>
        /// Changes result only when the requested sort column is CVD_USERS_NAME; any other column
        /// keeps the order the proxy returned.
        /// </summary>
        private void SortByUserIfNeeded(PageProperties props, QueryPage<UserCvdQuickSearchInfo> result)
        {
            if (props.SortDescription.SortBy != ElementProperties.CVD_USERS_NAME)
            {
                return;
            }

            // Only the elements of this one page are reordered, so rows are never moved across
            // pages. ASCENDING gives ascending order by FullName; any other Order value gives
            // descending order.
            result.Elements = props.SortDescription.Order == ElementsOrder.ASCENDING
                ? result.Elements.OrderBy(user => user.User.FullName).ToList()
                : result.Elements.OrderByDescending(user => user.User.FullName).ToList();
        }

        /// <summary>
        /// Single lookup by id with no filter or paging; the proxy's result, including null, is
        /// returned unchanged.
        /// </summary>
        public ManagementCvdInfo GetCvdInfo(long cvdId)
        {
            return webEnvObj.CreateProxy().GetCvdInfo(cvdId);
        }

        /// <summary>
        /// Wraps each raw id in a PvdId and fetches all of them in one GetPvds call. Ids must not
        /// be null because the loop enumerates it.
        /// </summary>
        public IList<ManagementCvdInfo> CvdsInfo(CvdsIds cvdIds)
        {
            var cvdIdsList = new List<PvdId>();
            foreach (var cvdId in cvdIds.Ids)
            {
                cvdIdsList.Add(new PvdId(cvdId));
            }

            return webEnvObj.CreateProxy().GetPvds(cvdIdsList);
        }

        /// <summary>
        /// Builds its own GridParams rather than taking paging from the client: ascending by
        /// CVD_ID, page 1, limit 32766, with a filter that compares CVD_ID to Ids[0] using operator
        /// 0.
        /// </summary>
        public IList<UserCvdQuickSearchInfo> UserCvdQuickSearchInfo(CvdsIds cvdIds)
        {
            // Only the first id goes into the filter, so an empty Ids array throws
            // IndexOutOfRangeException here.
            var gridParam = new GridParams
                            {
                                Dir = "ASC",
                                Sort = ElementProperties.CVD_ID,
                                Limit = 32766,
                                Page = 1,
                                FilterData = new FilterData
                                             {
                                                 Field = (int)ElementProperties.CVD_ID,
                                                 Operator = 0,
                                                 Value = cvdIds.Ids[0]
                                             }
                            };

            var properties = GetPageProperties(gridParam);
            logger.TraceFormat("Next User CVDs. Page properties: {0}", properties);
            var result = webEnvObj.CreateProxy().HandleUserCvdSearch(properties);
            // Returns just the element list; totals or other page data from the query are dropped.
            return result.Elements;
        }


        /// <summary>
        /// Archives normal and reference CVDs through separate proxy calls. The returned list has
        /// zero, one or two tasks, one for each group that had ids.
        /// </summary>
        [HttpPost]
        public IList<TaskInfo> ArchiveCvds(CvdsWithTypeRequest request)
        {
            var tasks = new List<TaskInfo>();

            // The group is skipped when it has no ids, so the proxy is never called with an empty
            // list.
            var cvdIds = request.GetCvdsPvdIds();
            if (cvdIds.Any())
            {
                var task = webEnvObj.CreateProxy().ArchiveCvds(cvdIds);
                tasks.Add(task);
            }

            // Reference CVDs use ArchiveReferenceCvds; in other respects this block mirrors the
            // normal group above.
            var referenceCvdIds = request.GetReferenceCvdsPvdIds();
            if (referenceCvdIds.Any())
            {
                var task = webEnvObj.CreateProxy().ArchiveReferenceCvds(referenceCvdIds);
                tasks.Add(task);
            }

            return tasks;
        }

        /// <summary>
        /// Same split as ArchiveCvds, but each delete call returns a list of tasks, and all of them
        /// are appended in order: normal CVD tasks first, then reference tasks.
        /// </summary>
        [HttpPost]
        public IList<TaskInfo> RemoveCvds(CvdsWithTypeRequest request)
        {
            var tasks = new List<TaskInfo>();

            var cvdIds = request.GetCvdsPvdIds();
            if (cvdIds.Any())
            {
                tasks.AddRange(webEnvObj.CreateProxy().DeleteCvds(cvdIds));
            }

            var referenceCvdIds = request.GetReferenceCvdsPvdIds();
            if (referenceCvdIds.Any())
            {
                tasks.AddRange(webEnvObj.CreateProxy().DeleteReferenceCvds(referenceCvdIds));
            }

            return tasks;
        }

        /// <summary>
        /// Wakes the containers of every CVD in the request, normal or reference, in one call; when
        /// the request yields no container ids, nothing is sent.
        /// </summary>
        [HttpPost]
        public void SyncCvds(CvdsWithTypeRequest request)
        {
            var containerIds = request.GetAllCvdsContainerIds();
            if (containerIds.Any())
            {
                webEnvObj.CreateProxy().WakeUpContainer(containerIds, true);
            }
        }

        /// <summary>
        /// Resume, Suspend and Restart below pass all container ids in one proxy call each, with no
        /// empty check, and the logged count is the number of CVDs in the request.
        /// </summary>
        [HttpPost]
        public void ResumeNetworkOperation(CvdsWithTypeRequest request)
        {
            logger.DebugFormat("ResumeNetworkOperation. Total: {0} Devices.", request.Cvds.Count());
            webEnvObj.CreateProxy().ResumeContainers(request.GetAllCvdsContainerIds());
        }

        [HttpPost]
        public void SuspendNetworkOperation(CvdsWithTypeRequest request)
        {
            logger.DebugFormat("SuspendNetworkOperation. Total: {0} Devices.", request.Cvds.Count());
            webEnvObj.CreateProxy().SuspendContainers(request.GetAllCvdsContainerIds());
        }

        [HttpPost]
        public void RestartDevices(CvdsWithTypeRequest request)
        {
            logger.DebugFormat("RestartDevices. Total: {0} Devices.", request.Cvds.Count());
            webEnvObj.CreateProxy().RestartContainers(request.GetAllCvdsContainerIds());
        }

        /// <summary>
        /// Allow and Block share HandleWebAccess, which differs only in the flag it passes.
        /// </summary>
        public void AllowWebAccess(ItemIdsRequest request)
        {
            HandleWebAccess(request, true);
        }

        public void BlockWebAccess(ItemIdsRequest request)
        {
            HandleWebAccess(request, false);
        }

        /// <summary>
        /// Makes one proxy call per item, reusing a single proxy, so a failing call stops the loop
        /// and the items after it are not updated.
        /// </summary>
        private void HandleWebAccess(ItemIdsRequest request, bool isAllowed)
        {
            var proxy = webEnvObj.CreateProxy();
            foreach (var itemId in request.ItemIds)
            {
                logger.DebugFormat("AllowWebAccess [{0}]: cvdId={0}, isAllowed={1},", itemId, isAllowed);
                proxy.AllowWebAccess(itemId, isAllowed);
            }
        }

        public void UpdateCvdComment(UpdateCommentRequest request)
        {
            webEnvObj.CreateProxy().UpdateCvdComment(request.CvdId, request.Comment);
        }

        /// <summary>
        /// Converts the device ids to ContainerId values and forwards the report settings, with any
        /// password first passed through the Scrambler.
        /// </summary>
        [HttpPost]
        public void CollectSysReports(CollectReportsRequest request)
        {
            logger.DebugFormat("CollectSysReports. {0} Devices.", request.DeviceIds.Length);
            var deviceIds = request.DeviceIds.Select(id => new ContainerId(id)).ToList();
            // info is the same object as request.Info, so the scrambled password written here is
            // what the proxy call below receives.
            var info = request.Info;           
            var s = new Scrambler();
            // Null or empty passwords are left as they are and never passed to Scramble.
            if (!string.IsNullOrEmpty(info.Password))
            {
                info.Password = s.Scramble(info.Password);
            }
            webEnvObj.CreateProxy().CollectSysReports(deviceIds, request.Info);
        }

        /// <summary>
        /// Sends normal CVDs to SetDriverLibrary and reference CVDs to
        /// SetDriverLibraryForReference, skipping any group with no ids.
        /// </summary>
        [HttpPost]
        public void SetDriverLibrary(CvdsWithTypeRequest request)
        {            
            logger.TraceFormat("SetDriverLibrary. Total: {0} cvds.", request.Cvds.Count());
            var cvds = request.GetCvdsPvdIds();
            if (cvds.Any())
            {
                webEnvObj.CreateProxy().SetDriverLibrary(cvds);
            }

            var referenceUvds = request.GetReferenceCvdsPvdIds();
            if (referenceUvds.Any())
            {
                webEnvObj.CreateProxy().SetDriverLibraryForReference(referenceUvds);
            }            
        }

        /// <summary>
        /// Treats every item id as a CVD id, asks the proxy to validate them, and returns the
        /// results as ValidationResult values.
        /// </summary>
        public IList<ValidationResult> ValidateSetDriverLibrary(ItemIdsRequest request)
        {
            logger.TraceFormat("ValidateSetDriverLibrary. Total: {0} cvds.", request.ItemIds.Count());
            var cvdIds = request.ItemIds.Select(id => new PvdId(id)).ToList();
            var validations = webEnvObj.CreateProxy().ValidateSetDriverLibrary(cvdIds);
            // Each item is cast explicitly, so an item the cast cannot convert throws
            // InvalidCastException.
            return validations.Select(assignmentCompatibilityValidationResult => (ValidationResult)assignmentCompatibilityValidationResult).ToList();
        }

        [HttpPost]
        public IList<ValidationResult> ValidateBiEnforcement(ItemIdsRequest request)
        {
            logger.TraceFormat("ValidateBiEnforcement. Total: {0} cvds.", request.ItemIds.Count());
            var cvdIds = request.ItemIds.Select(id => new PvdId(id)).ToList();
            var validations = webEnvObj.CreateProxy().ValidateBiEnforcement(cvdIds);
            return validations.Select(assignmentCompatibilityValidationResult => (ValidationResult)assignmentCompatibilityValidationResult).ToList();
        }

        /// <summary>
        /// Has no logic of its own and returns exactly what ValidateLayersAssignment returns for
        /// the same request.
        /// </summary>
        [HttpPost]
        public IList<ValidationResult> ValidateBiAssignment(AssignLayerRequest request)
        {
            return ValidateLayersAssignment(request);
        }

        /// <summary>
        /// Validates base-layer and app-layer changes in one call for all CVDs, normal and
        /// reference together. Each result is then cast to ValidationResult.
        /// </summary>
        [HttpPost]
        public IList<ValidationResult> ValidateLayersAssignment(AssignLayerRequest request)
        {
            // GetAllCvdIds builds a new list on each call, so the ids are built once for this log
            // line and again for the proxy call.
            logger.TraceFormat("ValidateLayersAssignment. Total: {0} cvds.", request.GetAllCvdIds().Count());
            var validations = webEnvObj.CreateProxy()
                                       .ValidateLayersAssignment(request.GetAllCvdIds(),
                                                                 request.LayerIdentifier,
                                                                 request.AddedLayerIdentifiers,
                                                                 request.RemovedLayerIdentifiers, request.DownloadOnly);
            return validations.Select(assignmentCompatibilityValidationResult => (ValidationResult)assignmentCompatibilityValidationResult).ToList();
        }

        /// <summary>
        /// Assigns the base layer to normal CVDs and to reference CVDs through separate calls. The
        /// second argument is null in both, and only the normal-CVD call receives DownloadOnly.
        /// </summary>
        [HttpPost]
        public void AssignBaseLayer(AssignLayerRequest request)
        {
            var webProxy = webEnvObj.CreateProxy();
            // NormalExist and ReferenceExist only test for at least one matching id, so empty
            // groups cause no proxy call.
            if (request.NormalExist())
            {
                webProxy.AssignBi(request.GetNormalCvdIds(),
                          null,
                          request.LayerIdentifier, request.DownloadOnly);
            }

            if (request.ReferenceExist())
            {
                webProxy.AssignBiToReference(request.GetReferenceCvdIds(),
                          null, request.LayerIdentifier);
            }
        }

        /// <summary>
        /// Applies added and removed app layers to each group that has ids, passing null as the
        /// second argument. As in AssignBaseLayer, DownloadOnly goes only to the normal-CVD call.
        /// </summary>
        [HttpPost]
        public void AssignAppLayers(AssignLayerRequest request)
        {
            var webProxy = webEnvObj.CreateProxy();
            if (request.NormalExist())
            {
                webProxy.UpdateAppLayers(request.GetNormalCvdIds(),
                                     null,
                                     request.AddedLayerIdentifiers,
                                     request.RemovedLayerIdentifiers, request.DownloadOnly);
            }

            if (request.ReferenceExist())
            {
                webProxy.UpdateAppLayersToReference(request.GetReferenceCvdIds(),
                                     null,
                                     request.AddedLayerIdentifiers,
                                     request.RemovedLayerIdentifiers);
            }
        }

        /// <summary>
        /// Starts layer enforcement for normal and reference CVDs separately and returns the tasks
        /// created, between zero and two.
        /// </summary>
        [HttpPost]
        public IList<TaskInfo> EnforceAllLayers(EnforceAllLayersRequest request)
        {
            logger.DebugFormat("EnforceAllLayers. Total: {0} CVDs.", request.Cvds.Count());
            var tasks = new List<TaskInfo>();
            var cvdIds = request.GetCvdsPvdIds();
            if (cvdIds.Any())
            {
                // The second argument is always a new empty list; Mcleanup is passed through from
                // the request unchanged.
                var task = webEnvObj.CreateProxy().EnforceAllLayers(cvdIds, new List<PvdId>(), request.Mcleanup);
                tasks.Add(task);
            }

            var referenceCvdIds = request.GetReferenceCvdsPvdIds();
            if (referenceCvdIds.Any())
            {
                var task = webEnvObj.CreateProxy().EnforceBaseImageToReference(referenceCvdIds, new List<PvdId>(), request.Mcleanup);
                tasks.Add(task);
            }

            return tasks;
        }

        /// <summary>
        /// Returns null when the CVD does not exist. Otherwise the properties come from the CVD
        /// alone, or from the CVD and its device when it has a container.
        /// </summary>
        public ICvdFullProperties GetCvdFullInfo(long cvdId)
        {
            var webProxy = webEnvObj.CreateProxy();
            var cvdInfo = webProxy.GetPvd(new PvdId(cvdId));
            if (cvdInfo == null)
            {
                return null;
            }

            // A null ContainerId means there is no device to query, so only CVD data is fetched;
            // otherwise the container's Id serves as the device id.
            IDeviceProperties deviceProps = cvdInfo.ContainerId == null
                                            ? GetCvdProperties(cvdId)
                                            : GetDeviceAndCvdProperties(cvdInfo.ContainerId.Id, cvdId);
            var cvdFullInfo = new CvdFullProperties
                              {
                                  CvdInfo = cvdInfo,
                                  DeviceProp = deviceProps
                              };

            return cvdFullInfo;
        }

        /// <summary>
        /// Starts six proxy queries in parallel, four about the device and two about the CVD, waits
        /// for all of them, then copies each result into a defaulted properties object.
        /// </summary>
        public IDeviceProperties GetDeviceAndCvdProperties(long deviceId, long cvdId)
        {
            var proxy = webEnvObj.CreateProxy();
            // All tasks share one proxy instance; each runs on the default scheduler and is
            // started at once.
            var containerDriverTask = Task<ContainerDriverInfo>.Factory
                                                              .StartNew(() => proxy.GetContainerProfileInfo(new ContainerId(deviceId)));

            var containerCharacteristicsTask = Task<ContainerCharacteristics>.Factory
                    .StartNew(() => proxy.GetContainerCharacteristics(new ContainerId(deviceId)));

            var appLayersTask = Task<IList<BaseImageInfo>>.Factory
                    .StartNew(() => proxy.GetAppLayers(new PvdId(cvdId)));

            var userBindingTask = Task<IList<CvdUserBinding>>.Factory
                    .StartNew(() => proxy.GetCvdUsers(new PvdId(cvdId)));

            var containerInfoTask = Task<IList<ContainerInfo>>.Factory
                    .StartNew(() => proxy.GetDevicesInfo(new[] {new ContainerId(deviceId)}));

            var agentInformationTask = Task<AgentInformation>.Factory
                    .StartNew(() => proxy.GetContainerAgentInfo(new ContainerId(deviceId)));

            // Blocks the request thread until every query finishes. If any of them throws, WaitAll
            // raises an AggregateException and no properties are returned.
            Task.WaitAll(containerDriverTask, containerCharacteristicsTask, appLayersTask,
                         userBindingTask, containerInfoTask, agentInformationTask);

            // Each assignment below replaces a preset default, so a query that returns null leaves
            // null in that property.
            var deviceProps = CreateDeviceProperties();
            deviceProps.ContainerDriverInf = containerDriverTask.Result;
            deviceProps.ContainerCharacteristic = containerCharacteristicsTask.Result;
            deviceProps.AppLayers = appLayersTask.Result;
            deviceProps.UserBindings = userBindingTask.Result;
            // The query is made for one device, so only its first entry is kept; an empty list
            // leaves ContainerInfo null.
            deviceProps.ContainerInfo = containerInfoTask.Result.FirstOrDefault();
            deviceProps.AgentInformation = agentInformationTask.Result;

            // Fixes bug for installed software with no data
            ClearProgramFilesEmptyRows(ref deviceProps);
            return deviceProps;
        }

        /// <summary>
        /// Same fan-out as GetDeviceAndCvdProperties without the two CVD queries, so AppLayers and
        /// UserBindings keep the empty lists set by CreateDeviceProperties.
        /// </summary>
        public IDeviceProperties GetDeviceProperties(long deviceId)
        {
            var proxy = webEnvObj.CreateProxy();
            var containerDriverTask = Task<ContainerDriverInfo>.Factory
                                                              .StartNew(() => proxy.GetContainerProfileInfo(new ContainerId(deviceId)));

            var containerCharacteristicsTask = Task<ContainerCharacteristics>.Factory
                    .StartNew(() => proxy.GetContainerCharacteristics(new ContainerId(deviceId)));

            var containerInfoTask = Task<IList<ContainerInfo>>.Factory
                    .StartNew(() => proxy.GetDevicesInfo(new[] {new ContainerId(deviceId)}));

            var agentInformationTask = Task<AgentInformation>.Factory
                    .StartNew(() => proxy.GetContainerAgentInfo(new ContainerId(deviceId)));

            // As above, any failed query makes WaitAll throw an AggregateException.
            Task.WaitAll(containerDriverTask, containerCharacteristicsTask, containerInfoTask, agentInformationTask);

            var deviceProps = CreateDeviceProperties();
            deviceProps.ContainerDriverInf = containerDriverTask.Result;
            deviceProps.ContainerCharacteristic = containerCharacteristicsTask.Result;
            deviceProps.ContainerInfo = containerInfoTask.Result.FirstOrDefault();
            deviceProps.AgentInformation = agentInformationTask.Result;
            ClearProgramFilesEmptyRows(ref deviceProps);

            return deviceProps;
        }

        /// <summary>
        /// Used when a CVD has no container: it fetches the CVD's own machine inventory, app layers
        /// and user bindings in parallel. Device-only fields keep their defaults, such as an empty
        /// ContainerDriverInfo.
        /// </summary>
        public IDeviceProperties GetCvdProperties(long cvdId)
        {
            var proxy = webEnvObj.CreateProxy();
            var machineInventoryTask = Task<MachineInventory>.Factory
                                                          .StartNew(() => proxy.GetCvdMachineInventory(new PvdId(cvdId)));
            var appLayersTask = Task<IList<BaseImageInfo>>.Factory
                    .StartNew(() => proxy.GetAppLayers(new PvdId(cvdId)));
            var userBindingTask = Task<IList<CvdUserBinding>>.Factory
                    .StartNew(() => proxy.GetCvdUsers(new PvdId(cvdId)));

            Task.WaitAll(machineInventoryTask, appLayersTask, userBindingTask);

            var deviceProps = CreateDeviceProperties();
            // Replaces the default characteristics with a new object that carries only the fetched
            // inventory; all its other members keep their default values.
            deviceProps.ContainerCharacteristic = new ContainerCharacteristics {MachineInventory = machineInventoryTask.Result};
            deviceProps.AppLayers = appLayersTask.Result;
            deviceProps.UserBindings = userBindingTask.Result;

            // Fixes bug for installed software with no data
            ClearProgramFilesEmptyRows(ref deviceProps);
            return deviceProps;
        }

        /// <summary>
        /// Preset values for each property lookup: empty collections and empty objects, so callers
        /// find these members non-null even when a lookup does not fill them.
        /// </summary>
        private IDeviceProperties CreateDeviceProperties()
        {
            var deviceProps = new DeviceProperties
            {
                AppLayers = new List<BaseImageInfo>(),
                ContainerCharacteristic = new ContainerCharacteristics
                                          {
                                              MachineInventory = new MachineInventory
                                                                 {
                                                                     AddRemovePrograms = new AddRemoveProgram[0]
                                                                 }
                                          },
                ContainerDriverInf = new ContainerDriverInfo(),
                UserBindings = new List<CvdUserBinding>()
            };

            return deviceProps;
        }
        /// <summary>
        /// Fixes seen behavior where we have empty rows for installed software (with no data).
        /// </summary>
        private void ClearProgramFilesEmptyRows
        (
            ref IDeviceProperties deviceProps
       )
        {
            // Each null along the path to the program list ends the method without changes.
            if (deviceProps.ContainerCharacteristic == null)
                return;

            if (deviceProps.ContainerCharacteristic.MachineInventory == null)
                return;

            AddRemoveProgram[] progs = deviceProps.ContainerCharacteristic.MachineInventory.AddRemovePrograms;

            if (progs == null)
                return;

            // Starts from a new empty array, so an input of length zero is replaced by another
            // empty array.
            AddRemoveProgram[] progsNew = new AddRemoveProgram[0];

            // Keeps a row when at least one of DisplayName, DisplayVersion, InstallLocation or
            // Publisher is non-empty. For example, from three rows where one has all four fields
            // null or "", two rows remain.
            if (progs.Length > 0)
                progsNew = progs.Where(x => ((!string.IsNullOrEmpty(x.DisplayName)) || (!string.IsNullOrEmpty(x.DisplayVersion)) || (!string.IsNullOrEmpty(x.InstallLocation)) || (!string.IsNullOrEmpty(x.Publisher)))).ToArray();

            // The filtered array is written back into the same inventory object, so the caller's
            // deviceProps shows the change.
            deviceProps.ContainerCharacteristic.MachineInventory.AddRemovePrograms = progsNew;

            return;
        }

        /// <summary>
        /// Common paging path: GridParams becomes PageProperties through the inherited
        /// GetPageProperties, then NextPvds runs.
        /// </summary>
        private QueryPage<ManagementCvdInfo> GetNextCvds(GridParams gridParams)
        {
            var properties = GetPageProperties(gridParams);
            logger.TraceFormat("Next CVDs. Page properties: {0}", properties);
            return webEnvObj.CreateProxy().NextPvds(properties);
        }

        /// <summary>
        /// Same as GetNextCvds but calls NextAllPvds; GetCvdsByUserRole and NextConnectedPeers take
        /// this route.
        /// </summary>
        private QueryPage<ManagementCvdInfo> GetNextAllPvds(GridParams gridParams) {
            var properties = GetPageProperties(gridParams);
            logger.TraceFormat("Next All CVDs. Page properties: {0}", properties);
            return webEnvObj.CreateProxy().NextAllPvds(properties);
        }
        
        /// <summary>
        /// Puts the field 2411 condition in front of any client filter. With no client filter, the
        /// new And node with its single condition is used as it is.
        /// </summary>
        private QueryPage<ManagementCvdInfo> GetNextCvdsExcludeArchive(GridParams gridParams)
        {
            logger.TraceFormat("Get Next Cvds Exclude Archive");
            if (gridParams.FilterData == null)
            {
                gridParams.FilterData = GetExcludeArchiveFilterData();
            }
            else
            {
                // The client's filter is kept aside because the next line replaces it.
                var prevFilterData = gridParams.FilterData;
                gridParams.FilterData = GetExcludeArchiveFilterData();
                // Takes the single condition from the new And node and rebuilds its children as
                // [condition, previous filter], giving And(condition, client filter).
                var newFilterData = gridParams.FilterData.Children[0];
                gridParams.FilterData.Children = new FilterData[] { newFilterData, prevFilterData };
            }

            return GetNextCvds(gridParams);
        }

        /// <summary>
        /// Builds a new object on each call, unlike the shared static filter above, so callers may
        /// change its Children.
        /// </summary>
        private FilterData GetExcludeArchiveFilterData()
        {
            return new FilterData
            {
                Field = NewFilterExpressionBuilder.And,
                Children = new []
            {
                new FilterData
                {
                    // Field 2411 with operator 6 and a null value.
                    Field = 2411,
                    Operator = 6,
                    Value = null
                }
            }
            };
        }

        /// <summary>
        /// Maps the session's current role to the statuses its users may list. The four named roles
        /// get fixed lists; any other role gets an empty array.
        /// </summary>
        private RecordStatus[] GetStatusFilterByUserRole()
        {
            var role = webEnvObj.GetSessionData().UserCurrentRole;
            switch (role)
            {
                case BuiltInRoles.SuperUser:
                    return new[] { Ralsalia.Common.Web.RecordStatus.Connected, Ralsalia.Common.Web.RecordStatus.Disconnected, Ralsalia.Common.Web.RecordStatus.Suspend, Ralsalia.Common.Web.RecordStatus.AppLayerAttached, Ralsalia.Common.Web.RecordStatus.Suspending };
                case BuiltInRoles.MobileUser:
                    return new[] { Ralsalia.Common.Web.RecordStatus.Connected, Ralsalia.Common.Web.RecordStatus.Disconnected, Ralsalia.Common.Web.RecordStatus.Suspend };
                case BuiltInRoles.AppLayerManager:
                    return new[] { Ralsalia.Common.Web.RecordStatus.Connected, Ralsalia.Common.Web.RecordStatus.AppLayerAttached, Ralsalia.Common.Web.RecordStatus.Suspending };
                case BuiltInRoles.SecurityManager:
                    return new[] { Ralsalia.Common.Web.RecordStatus.Connected, Ralsalia.Common.Web.RecordStatus.Disconnected };
                default:
                    return new Ralsalia.Common.Web.RecordStatus[0];
            }
        }

        /// <summary>
        /// SuperUser and AppLayerManager query through NextAllPvds; all other roles, including
        /// unknown ones, go through NextPvds.
        /// </summary>
        private QueryPage<ManagementCvdInfo> GetCvdsByUserRole(GridParams gridParams)
        {
            var role = webEnvObj.GetSessionData().UserCurrentRole;
            switch (role)
            {
                case BuiltInRoles.SuperUser:
                case BuiltInRoles.AppLayerManager:
                    return GetNextAllPvds(gridParams);
                default:
                    return GetNextCvds(gridParams);
            }
        }

        /// <summary>
        /// Pages CVDs tied to the item in gridParams.ItemId by adding an equality condition on
        /// CVD_BRANCH_REFLECTOR_ID to the page's filter, then queries NextAllPvds.
        /// </summary>
        [HttpPost]
        public QueryPage<ManagementCvdInfo> NextConnectedPeers(GridParams gridParams)
        {
            var properties = GetPageProperties(gridParams);
            AddConnectedPeersFilter(properties, gridParams.ItemId);
            logger.TraceFormat("NextConnectedPeers. Page properties: {0}, BR ID: {1}", properties, gridParams.ItemId);
            return webEnvObj.CreateProxy().NextAllPvds(properties);
        }

        /// <summary>
        /// Replaces pageProperties.Filter with a new And expression. Any existing filter is nested
        /// inside it, and the branch reflector condition is added beside it, so both must match.
        /// </summary>
        private static void AddConnectedPeersFilter(PageProperties pageProperties, long brId) {
            var filterExpression = FilterExpressions.And();
            if (pageProperties.Filter != null) {
                filterExpression.FilterExpressions.Add(pageProperties.Filter);
            }
            pageProperties.Filter = filterExpression;
            // Filter here is already the new And expression, so the condition is added to it and
            // not to the client's filter.
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CVD_BRANCH_REFLECTOR_ID, QueryFilterOperator.Eq, brId));
        }

        /// <summary>
        /// Fetches a compressed program-file difference for the given CVDs and layer changes,
        /// inflates it and returns it as a UTF-8 text/html response with status 200.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage ProgramFileCvdDiff(ProgramFileCvdDiffRequest req)
        {
            var cvdIds = req.CvdIds.Select(id => new PvdId(id)).ToList();
            // An empty list, so no collections go into the diff.
            var collections = new List<CollectionId>();

            byte[] compressedBytes = webEnvObj.CreateProxy().ProgramFileCvdDiff(req.AddedBiIdentifier,
                                                               req.AddedLayerIdentifiers,
                                                               req.RemovedLayerIdentifiers,
                                                               cvdIds,
                                                               collections,
                                                               false,
                                                               false,
                                                               true);
            
            // Decompress
            byte[] decompressedBytes;
            // A null byte array from the proxy makes this MemoryStream constructor throw
            // ArgumentNullException.
            using (var source = new MemoryStream(compressedBytes))
            {
                // DeflateStream reads raw deflate data with no zlib or gzip header; input in
                // another format throws InvalidDataException while it is copied.
                using (var deflateStream = new DeflateStream(source, CompressionMode.Decompress))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        deflateStream.CopyTo(memoryStream);
                        decompressedBytes = memoryStream.ToArray();
                    }

                }
            }

            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // The inflated bytes are decoded as UTF-8 and sent back with that charset under the
            // text/html media type.
            result.Content = new StringContent(Encoding.UTF8.GetString(decompressedBytes)
                                               , Encoding.UTF8
                                               , "text/html"
                                               );

            return result;
        }

        /// <summary>
        /// Request body carrying raw CVD ids for CvdsInfo and UserCvdQuickSearchInfo.
        /// </summary>
        public class CvdsIds
        {
            public long[] Ids { get; set; }
        }

        /// <summary>
        /// Request body that tags each CVD id as normal or reference. Its helpers split the ids by
        /// that flag, and CvdIdsWithReferenceFlag must not be null for any of them.
        /// </summary>
        public class CvdsWithReferenceFlagRequest
        {
            public CvdIdWithReferenceFlag[] CvdIdsWithReferenceFlag { get; set; }

            /// <summary>
            /// Normal means Reference is false; the order of the request is kept.
            /// </summary>
            public IList<PvdId> GetNormalCvdIds()
            {
                return CvdIdsWithReferenceFlag.Where(cvd => cvd.Reference == false).Select(cvd => new PvdId(cvd.Id)).ToList();
            }

            /// <summary>
            /// True when at least one normal entry exists; building PvdIds here does not change the
            /// result.
            /// </summary>
            public bool NormalExist()
            {
                return CvdIdsWithReferenceFlag.Where(cvd => cvd.Reference == false).Select(cvd => new PvdId(cvd.Id)).Any();
            }

            public IList<PvdId> GetReferenceCvdIds()
            {
                return CvdIdsWithReferenceFlag.Where(cvd => cvd.Reference).Select(cvd => new PvdId(cvd.Id)).ToList();
            }

            public bool ReferenceExist()
            {
                return CvdIdsWithReferenceFlag.Where(cvd => cvd.Reference).Select(cvd => new PvdId(cvd.Id)).Any();
            }

            /// <summary>
            /// Includes normal and reference ids alike, in request order, and keeps any duplicates.
            /// </summary>
            public IList<PvdId> GetAllCvdIds()
            {
                return CvdIdsWithReferenceFlag.Select(cvd => new PvdId(cvd.Id)).ToList();
            }

            /// <summary>
            /// One entry of the request: the CVD id and whether it belongs to the reference group.
            /// </summary>
            public class CvdIdWithReferenceFlag
            {
                public long Id { get; set; }
                public bool Reference { get; set; }
            }
        }

        /// <summary>
        /// Adds layer details to the flagged ids. The base-layer actions read LayerIdentifier, the
        /// app-layer actions read the added and removed lists, and validation reads all of them.
        /// </summary>
        public class AssignLayerRequest : CvdsWithReferenceFlagRequest
        {
            public ImageIdentifier LayerIdentifier { get; set; }
            public IList<ImageIdentifier> AddedLayerIdentifiers { get; set; }
            public IList<ImageIdentifier> RemovedLayerIdentifiers { get; set; }
            public bool DownloadOnly { get; set; }
        }

        /// <summary>
        /// Body for ProgramFileCvdDiff; CvdIds must not be null, because each of its values is
        /// converted to a PvdId.
        /// </summary>
        public class ProgramFileCvdDiffRequest : ImageIdentifiersRequest
        {
            public ImageIdentifier AddedBiIdentifier { get; set; }
            public IList<ImageIdentifier> AddedLayerIdentifiers { get; set; }
            public IList<ImageIdentifier> RemovedLayerIdentifiers { get; set; }
            public IList<long> CvdIds { get; set; }
        }
    }
}
