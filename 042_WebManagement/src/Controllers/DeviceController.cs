/*
 * Exposes device (container) actions to the web client: listing and counting pending devices
 * filtered by the current user's role, single-device lookups, paging valid containers and branch
 * reflectors, restore validation and confirmation, provisioning and self-provisioning, forced
 * uploads, container deletion and an OS filter for base layers. Most actions build request data,
 * create a fresh proxy from webEnvObj and forward to the remote web service, returning its answer
 * as is or lightly reshaped. Grid parameters become PageProperties through GetPageProperties, and
 * pending-device searches go through HandleUserAllContainersSearch, which can merge in the filter
 * chosen by GetFilterByRole. Provisioning actions pass the request's DomainInfo to
 * WebScrambler.ScrambleCredentails before it is logged or forwarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common;
using Web.Management.Core.Search;
using Web.Management.Core.Utils;
using Management.ClientCommon;

namespace Web.Management.Controllers
{
   
	public class DeviceController : BaseApiController
    {
        #region ProtectionManager actions

        /// <summary>
        /// The role filter is combined with the grid's own filter inside
        /// HandleUserAllContainersSearch, so a user only pages through the pending devices their
        /// role allows.
        /// </summary>
        public QueryPage<ContainerInfo> NextPendingDevices(GridParams gridParams)
        {
            var filterExpression = GetFilterByRole();
            return HandleUserAllContainersSearch(ContainerType.Pending, gridParams, filterExpression);
        }

        public IDictionary<string, int> GetPendingDevicesCount()
        {
            var filter = GetFilterByRole();

            // Asks for a COUNT projection over CONTAINER_ID on the first page with one row,
            // applying the same role filter as NextPendingDevices so the count matches the grid.
            var pageProperties = new PageProperties()
                                     {
                                         Filter = filter,
                                         Projections =
                                             new ProjectionExpression(new List<ProjectionDescription>()
                                                                          {
                                                                              new ProjectionDescription()
                                                                                  {
                                                                                      Field = ElementProperties.CONTAINER_ID,
                                                                                      Projection =
                                                                                          ProjectionProperties.COUNT_PROJECTION,
                                                                                      Directive =
                                                                                          ProjectionDirective.Function
                                                                                  }
                                                                          }),
                                         PageIndex = 0,
                                         PageSize = 1
                                     };
            var webService = webEnvObj.CreateProxy();
            var projectionResult = webService.GetDeviceProjections(pageProperties, ContainerType.Pending);
            var result = new Dictionary<string, int>();
            // The count is wrapped under a fixed key so the client receives a named field rather
            // than a bare number.
            result["PendingDevicesCount"] = GetCountValue(projectionResult);
            return result;
        }

        /// <summary>
        /// Looks up a pending device by exact machine name, with no role filter applied.
        /// </summary>
        public ContainerInfo GetDeviceInfoByName(string deviceName)
        {
            //Filter Data
            var filterData = new FilterData
            {
                Field = (int)ElementProperties.CONTAINER_MACHINE_NAME,
                Operator = QueryFilterOperator.Eq.CodeValue,
                Value = deviceName
            };

            //GridParams
            var gridParams = new GridParams()
            {
                Page = 1,
                Limit = 1,
                FilterData = filterData,
                Dir = "ASC",
                Sort = ElementProperties.CONTAINER_ID
            };
            
            var search = HandleUserAllContainersSearch(ContainerType.Pending, gridParams);
            // Any total other than one gives null: zero matches, and also duplicate names
            // (TotalElements 2), even though the first page then holds an element.
            if (search.TotalElements != 1)
            {
                return null;
            }
            return search.Elements[0];
        }

        /// <summary>
        /// Same lookup as GetDeviceInfoByName but by id, which is turned into a string because the
        /// filter value is text; only pending containers are searched.
        /// </summary>
        public ContainerInfo GetDeviceInfo(int deviceId)
        {
            //Filter Data
            var filterData = new FilterData
            {
                Field = (int)ElementProperties.CONTAINER_ID,
                Operator = QueryFilterOperator.Eq.CodeValue,
                Value = deviceId.ToString()
            };

            //GridParams
            var gridParams = new GridParams()
            {
                Page = 1,
                Limit = 1,
                FilterData = filterData,
                Dir = "ASC",
                Sort = ElementProperties.CONTAINER_ID
            };

            var search = HandleUserAllContainersSearch(ContainerType.Pending, gridParams);
            if (search.TotalElements != 1)
            {
                return null;
            }
            return search.Elements[0];
        }

        /// <summary>
        /// Unlike GetDeviceInfo, this goes straight to the service by id, with no container type or
        /// filter involved.
        /// </summary>
        public ContainerInfo GetContainerInfo(int deviceId)
        {
            var webService = webEnvObj.CreateProxy();
            return webService.GetContainerInfo(new ContainerId(deviceId));
        }

        #endregion

        #region Provisioning actions

        /// <summary>
        /// Valid containers are paged with only the grid's own filter; no role filter is added
        /// here.
        /// </summary>
        public QueryPage<ContainerInfo> NextValidContainers(GridParams gp)
        {
            var pageProperties = GetPageProperties(gp);
            var webService = webEnvObj.CreateProxy();
            return webService.NextContainers(ContainerType.Valid, pageProperties);
        }

        /// <summary>
        /// Same query as NextValidContainers with an extra condition limiting results to containers
        /// that have a branch reflector set.
        /// </summary>
        public QueryPage<ContainerInfo> NextBranchReflectors(GridParams gp)
        {
            var pageProperties = GetPageProperties(gp);
            pageProperties = AddBranchReflectorFilter(pageProperties);

            var webService = webEnvObj.CreateProxy();
            return webService.NextContainers(ContainerType.Valid, pageProperties);
        }
        /// <summary>
        /// The grid's ItemId names the container whose candidate reflectors are wanted; the whole
        /// list comes back as one page whose total equals the list count, so the grid's paging and
        /// sorting are ignored.
        /// </summary>
        public QueryPage<ContainerInfo> FetchPotentialBranchReflectors(GridParams gp)
        {
            var webService = webEnvObj.CreateProxy();
            var containers = webService.GetPotentialBranchReflectors(new ContainerId(gp.ItemId));
            return new QueryPage<ContainerInfo>(containers, 1, 1, containers.Count, false);
        }

        /// <summary>
        /// Mutates and returns the same PageProperties: a new AND expression wraps the existing
        /// filter and adds branch reflector id != 0, so a grid filter "name = X" becomes AND(name =
        /// X, reflector id != 0).
        /// </summary>
        private PageProperties AddBranchReflectorFilter(PageProperties pageProperties)
        {
            var filterExpression = FilterExpressions.And();
            // Without a grid filter the AND holds only the reflector condition.
            if (pageProperties.Filter != null)
            {
                filterExpression.FilterExpressions.Add(pageProperties.Filter);
            }

            pageProperties.Filter = filterExpression;
            pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(ElementProperties.CONTAINER_BRANCH_REFLECTOR_ID,
                                                                               QueryFilterOperator.Neq, 0));
            return pageProperties;
        }
        #endregion

        #region Device actions

        /// <summary>
        /// Shared by the pending-device list and the single-device lookups; the optional filter is
        /// the role filter, and when it is null the grid filter is used alone.
        /// </summary>
        private QueryPage<ContainerInfo> HandleUserAllContainersSearch(ContainerType type, GridParams gridParams, FilterExpression filterExpression = null )
        {                 
            var pageProperties = GetPageProperties(gridParams);

            if (filterExpression != null)
            {
                FilterUtils.DecorateFilter(pageProperties, filterExpression);
            }

            logger.TraceFormat("Next Pending Devices. Page properties: {0}", pageProperties);
            var webService = webEnvObj.CreateProxy();
            return webService.HandleUserAllContainersSearch(type, pageProperties);
        }

        /// <summary>
        /// Reads the role from session data on each call; any role other than Administrator and
        /// WebImageManager falls to the ProtectionManager filter.
        /// </summary>
        private FilterExpression GetFilterByRole()
        {
            
            var role = webEnvObj.GetSessionData().UserCurrentRole;
            switch (role)
            {
                case BuiltInRoles.Administrator:
                    return FilterUtils.AdministratorPendingDevices;
                case BuiltInRoles.WebImageManager:
                    return FilterUtils.ImageManagerPendingDevices;
                default:
                    return FilterUtils.ProtectionManagerPendingDevices;
            }
        }
        
        /// <summary>
        /// Request body for both restore actions; SystemOnly is read only by
        /// ConfirmRestorePendingDevice.
        /// </summary>
        public class ConfirmRestoreRequest
        {
            public long DeviceId { get; set; }

            public bool SystemOnly { get; set; }

            /// <summary>
            /// Used by the trace calls to print the request.
            /// </summary>
            public override string ToString()
            {
                return String.Format("<Device ID={0}, RestoreSysOnly={1}>", DeviceId, SystemOnly);
            }
        }

        /// <summary>
        /// Only DeviceId is sent for validation; SystemOnly has no effect here.
        /// </summary>
        [HttpPost]
        public ValidationResult ValidateRestore(ConfirmRestoreRequest validationParams)
        {
            logger.TraceFormat("Validate confirm restore: {0}", validationParams);
            return webEnvObj.CreateProxy().ValidateRestore(new ContainerId(validationParams.DeviceId));
        }

        /// <summary>
        /// Forwards the device id and the SystemOnly choice to the service together with a fixed
        /// true argument.
        /// </summary>
        [HttpPost]
        public void ConfirmRestorePendingDevice(ConfirmRestoreRequest validationParams)
        {
            logger.TraceFormat("Confirm restore: {0}", validationParams);
            webEnvObj.CreateProxy().ConfirmRestorePendingDevice(new ContainerId(validationParams.DeviceId), validationParams.SystemOnly, true);
        }

        /// <summary>
        /// Request body shared by provisioning validation and provisioning; the constructor starts
        /// both lists empty so a body that leaves them out does not hand the service null lists.
        /// </summary>
        public class ProvisionRequest
        {
            public ProvisionRequest()
            {
                DeviceIds = new List<long>();
                AppLayerIdentifiers = new List<ImageIdentifier>();
            }
            
            public IList<long> DeviceIds { get; set; }
            public ImageIdentifier LayerIdentifier { get; set; }
            public IList<ImageIdentifier> AppLayerIdentifiers { get; set; }
            public DomainInfo DomainInfo { get; set; }
            public int? VolumeId { get; set; }
            public PolicyIdentifier PolicyIdentifier { get; set; }
            public bool DownloadOnly { get; set; }

            public override string ToString()
            {
                return String.Format(
                    "<Devices count=[{0}], Base Layer=[{1}], App Layers count=[{2}],Domaininfo count=[{3}],Volume id=[{4}], Policy=[{5}]>",
                    DeviceIds, LayerIdentifier, AppLayerIdentifiers, DomainInfo, VolumeId, PolicyIdentifier);
            }
        }

        /// <summary>
        /// Adds an optional layer group, converted to LayerGroupId only when present.
        /// </summary>
        public class SelfProvisionRequest: ProvisionRequest
        {
            public int? LayerGroupId { get; set; }
        }

        /// <summary>
        /// Carries the OS versions of the selected devices for FetchAllowedProvisionLayersOs, which
        /// reads only DeviceOses.
        /// </summary>
        public class OsesFlowRequest {
            public OsesFlowRequest() {
                DeviceOses = new List<OSVersion>();
            }
            public IList<OSVersion> DeviceOses { get; set; }
            public int Count{ get; set; }
        }
       
        /// <summary>
        /// Validation sends devices, base layer, app layers and domain info only; policy, volume
        /// and DownloadOnly are not part of the check.
        /// </summary>
        [HttpPost]
        public IList<ValidationResult> ValidateEndpointProvisioning(ProvisionRequest request)
        {
            // Runs before the trace and the service call, so both see DomainInfo as left by the
            // scrambler.
            WebScrambler.ScrambleCredentails(request.DomainInfo, webEnvObj);

            logger.TraceFormat("ValidateDeviceProvisioning : {0}", request);

            IList<AssignmentCompatibilityValidationResult> results = webEnvObj.CreateProxy().
                ValidateEndpointProvisioning(
                request.DeviceIds.Select(x => new ContainerId(x)).ToList(),
                request.LayerIdentifier,
                request.AppLayerIdentifiers,
                request.DomainInfo);

            // Each service result is cast to its ValidationResult base so the client gets the
            // plain validation shape.
            return results.Select(assignmentCompatibilityValidationResult => (ValidationResult) assignmentCompatibilityValidationResult).ToList();
        }

        /// <summary>
        /// Same flow as ValidateEndpointProvisioning; a missing layer group is passed as null
        /// instead of an id.
        /// </summary>
        [HttpPost]
        public IList<ValidationResult> ValidateSelfEndpointProvisioning(SelfProvisionRequest request)
        {
            WebScrambler.ScrambleCredentails(request.DomainInfo, webEnvObj);

            logger.TraceFormat("ValidateSelfEndpointProvisioning : {0}", request);

            IList<AssignmentCompatibilityValidationResult> results = webEnvObj.CreateProxy().
                ValidateSelfEndpointProvisioning(
                request.DeviceIds.Select(x => new ContainerId(x)).ToList(),
                request.LayerGroupId == null ? null : new LayerGroupId(request.LayerGroupId.Value),
                request.LayerIdentifier,
                request.AppLayerIdentifiers,
                request.DomainInfo);

            return results.Select(assignmentCompatibilityValidationResult => (ValidationResult)assignmentCompatibilityValidationResult).ToList();
        }

        [HttpPost]
        public TaskInfo ProvisionEndpoints(ProvisionRequest request)
        {
            WebScrambler.ScrambleCredentails(request.DomainInfo, webEnvObj);

            logger.DebugFormat("ProvisionEndpoints : {0}", request);

            // A request without a policy falls back to Constants.DefaultPolicyIdentifier, so
            // provisioning never sends a null policy.
            var policyIdentifier = request.PolicyIdentifier ?? Constants.DefaultPolicyIdentifier;
            var webService = webEnvObj.CreateProxy();

            // The second container list is always empty here, and a missing VolumeId becomes -1,
            // e.g. omitted gives -1 and 5 gives 5.
            return webService.ProvisionEndpoint
                (request.DeviceIds.Select(x => new ContainerId(x)).ToList(),
                 new List<ContainerId>(),
                 request.LayerIdentifier,
                 request.AppLayerIdentifiers,
                 policyIdentifier,
                 request.DomainInfo,
                 request.VolumeId ?? -1,
                 request.DownloadOnly);
        }

        [HttpPost]
        public TaskInfo SelfProvisionEndpoints(SelfProvisionRequest request)
        {
            WebScrambler.ScrambleCredentails(request.DomainInfo, webEnvObj);
            logger.DebugFormat("SelfProvisionEndpoints : {0}", request);
            var webService = webEnvObj.CreateProxy();

            if (request.PolicyIdentifier == null)
            {
                // When the client sends no policy, the default comes from the configuration
                // parameter, read with a null default.
                var defaultPolicyGuid = webService.GetConfigParam("cvdAutoCreationPolicyId", (string) null);
                int policyGuid;
                // The value must be non-empty and parse as an integer: "12" gives a policy with
                // Guid 12, while "abc" or an empty value leaves the policy null.
                if (defaultPolicyGuid != null && !String.IsNullOrEmpty(defaultPolicyGuid) && Int32.TryParse(defaultPolicyGuid, out policyGuid))
                {
                    request.PolicyIdentifier = new PolicyIdentifier()
                                                   {
                                                       Guid = policyGuid
                                                   };
                }
            }

            // Unlike ProvisionEndpoints there is no built-in fallback, so without a request or
            // configured policy the call fails before reaching the service.
            if (request.PolicyIdentifier == null)
            {
                throw new Exception("No default CVD Policy defined");
            }


            LayerGroupId layerGroupId = null;
            if (request.LayerGroupId != null)
            {
                layerGroupId = new LayerGroupId(request.LayerGroupId.Value);
            }

            var taskInfo = webService.SelfProvisionEndpoint
                (request.DeviceIds.Select(x => new ContainerId(x)).ToList(),
                 new List<ContainerId>(),
                 layerGroupId,
                 request.LayerIdentifier,
                 request.AppLayerIdentifiers,
                 request.PolicyIdentifier,
                 request.DomainInfo,
                 request.VolumeId ?? -1);

            // The chosen layer group is saved as a user preference only after
            // SelfProvisionEndpoint returns, so a failing call leaves the previous preference in
            // place.
            if (request.LayerGroupId != null)
            {
                webEnvObj.UserPreferenceService.SetUserPreferenceParam("last_ssp_layergoup",
                                                                       request.LayerGroupId.ToString());
            }

            return taskInfo;

        }

        #endregion

        #region Device Provisioning

        /// <summary>
        /// The id is copied into a new ContainerId before forwarding; a null body fails at the log
        /// line.
        /// </summary>
        [HttpPost]
        public ContainerInfo ForceUpload(ContainerId containerId)
        {
            logger.DebugFormat("ForceUpload : {0}", containerId.Id);
            return webEnvObj.CreateProxy().ForceUpload(new ContainerId(containerId.Id));
        }

        /// <summary>
        /// Same pattern as ForceUpload but calls the service's reference upload.
        /// </summary>
        [HttpPost]
        public ContainerInfo ForceUploadReference(ContainerId req)
        {
            logger.DebugFormat("ForceUpload : {0}", req.Id);
            return webEnvObj.CreateProxy().ForceUploadReference(new ContainerId(req.Id));
        }

        #endregion

        #region pending device

        /// <summary>
        /// All ids go to the service in a single delete call; an empty list forwards an empty list.
        /// </summary>
        [HttpPost]
        public void RejectAndRemoveContainer(ItemIdsRequest request)
        {
            logger.DebugFormat("RejectContainers. Total: {0} devices", request.ItemIds.Count());
            var containerIds = request.ItemIds.Select(id => new ContainerId(id)).ToList();
            webEnvObj.CreateProxy().DeleteContainers(containerIds);
        }

        #endregion
        
        /// <summary>
        /// Builds a base-layer filter that excludes every OS version disallowed for any selected
        /// device, e.g. devices A and B disallowing {X} and {X, Y} give AND(os != X, os != Y).
        /// </summary>
        [HttpPost]
        public FilterExpression FetchAllowedProvisionLayersOs(OsesFlowRequest osesFlowRequest)
        {
            
            logger.TraceFormat("Fetch OS flow: {0}",osesFlowRequest.DeviceOses.Count);

            IList<OSVersion> deviceOses = GetDisallowedOSesBySelectedDevices(osesFlowRequest.DeviceOses);
            int totalOsesCount = Enum.GetValues(typeof(OSVersion)).Length;
            // When the disallowed list has at least as many entries as OSVersion has declared
            // values, null is returned instead of a filter that would exclude everything.
            if (deviceOses.Count() >= totalOsesCount)
            {
                return null;
            }
            var baseLayerfilterFilterExpression = FilterExpressions.And(FilterHelper
                                                                            .GetFiltersForOses(ElementProperties.CONTAINER_OS_VERSION,
                                                                                               QueryFilterOperator.Neq,
                                                                                               deviceOses.Distinct().
                                                                                                   ToList()));

            
            return (baseLayerfilterFilterExpression);
        }

        /// <summary>
        /// Asks OsFlowUtil which applied OS versions are disallowed for one device OS in the
        /// DeviceProvisioning flow.
        /// </summary>
        private IList<OSVersion> GetDisallowedBiOses(OSVersion version)
        {
            return webEnvObj.OsFlowUtil.GetDisallowedAppliedOsForDevice(OsFlow.DeviceProvisioning, version);
        }

        /// <summary>
        /// Flattens the per-device lists into one and removes duplicates, so devices sharing an OS
        /// add nothing new.
        /// </summary>
        private IList<OSVersion> GetDisallowedOSesBySelectedDevices(IList<OSVersion> deviceOses)
        {
            return (deviceOses.Select(device => device).SelectMany(GetDisallowedBiOses)).Distinct().ToList();
        }

        /// <summary>
        /// True when every distinct value of first is in second, e.g. [A, B] against [B, A, C]
        /// gives true; Intersect removes duplicates, so [A, A] against [A] compares 1 with 2 and
        /// gives false.
        /// </summary>
        private bool CompareOSVersionList(IList<OSVersion> first, IList<OSVersion> second)
        {
            return first.Intersect(second).Count() == first.Count();
        }
    }
}
