/*
 * Exposes layer operations as API actions, most marked HttpPost, that map request models onto
 * calls to a proxy from webEnvObj.CreateProxy(), which is created anew in each action. The two
 * grid listing actions build filter trees that include a shared visibility filter, convert them
 * through GetPageProperties and page results with NextLayers. Validation actions return
 * ValidationResult objects. The capture and reference-CVD wizards return the TaskInfo the proxy
 * gives back. CheckIfUpdateRequired joins a version lookup with a CVD query and sorts the CVDs it
 * finds into three groups. Property and diff actions fetch data in parallel, or decompress it,
 * before returning.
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
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;
using Web.Management.Models;

namespace Web.Management.Controllers
{
    public class LayerController : BaseApiController
    {
        /// <summary>
        /// Shared by both listing actions and built once, when the type is initialized. The same
        /// instance is placed in every request's filter tree, so changing it would affect all later
        /// requests.
        /// </summary>
        private static readonly FilterData noHiddenLayersFilterData = new FilterData { Field = 6170, Operator = 0, Value = ManagementStrings.Visible() };

        [HttpPost]
        public QueryPage<BaseImageInfo> NextLayers(GridParams gridParams)
        {

            // The user's filter, if any, is ANDed with the visibility filter. A grid name filter
            // gives And(visible, name). With no user filter, the And node has the visibility
            // filter as its only child.
            var userFilterData = gridParams.FilterData;
            IList<FilterData> filterElements = new List<FilterData>();
            filterElements.Add(noHiddenLayersFilterData);
            if (userFilterData != null) {
                filterElements.Add(userFilterData);
            }
            var filterData = new FilterData { Field = NewFilterExpressionBuilder.And, Children = filterElements.ToArray() };

            // This overwrites FilterData on the bound gridParams object, so GetPageProperties sees
            // the combined tree rather than the user's filter alone.
            gridParams.FilterData = filterData;
            var pageProperties = GetPageProperties(gridParams);
            logger.TraceFormat("Next Layers. Page properties: {0}", pageProperties);

            var pagedListAlias = webEnvObj.CreateProxy().NextLayers(pageProperties);

            return pagedListAlias;
        }

        /// <summary>
        /// Builds And(And(field 6150 matches ManagementStrings.Base(), visibility filter), user
        /// filter), so only visible base layers that also pass the grid's own filter are paged.
        /// </summary>
        public QueryPage<BaseImageInfo> NextBaseLayers(GridParams gridParams)
        {
            // create a filterData of the root - "and" filter
            var rootFilterData = new FilterData { Field = NewFilterExpressionBuilder.And };


            // create the base layers filter - "and" filter
            FilterData baseLayerFilter = new FilterData { Field = NewFilterExpressionBuilder.And, Children = new FilterData[]{
                new FilterData {Field = 6150, Operator = 0, Value = ManagementStrings.Base()},
                noHiddenLayersFilterData
            }};

            List<FilterData> rootFilterElements = new List<FilterData>() { 
                baseLayerFilter 
            };

            // add the current filter (if we have one)
            if (gridParams.FilterData != null)
            {
                rootFilterElements.Add(gridParams.FilterData);
            }

            // put all filters in the root filter
            rootFilterData.Children = rootFilterElements.ToArray();
            
            gridParams.FilterData = rootFilterData;
            var pageProperties = GetPageProperties(gridParams);
            logger.TraceFormat("Next Layers. Page properties: {0}", pageProperties);

            QueryPage<BaseImageInfo> pagedListAlias = webEnvObj.CreateProxy().NextLayers(pageProperties);

            return pagedListAlias;
        }

        [HttpPost]
        public IList<BaseImageInfo> FetchAllBaseLayers(ItemIdRequest req)
        {
            logger.TraceFormat("GetAllBaseLayers...");
            // The request's ItemId is passed as the device id, with the layer type fixed to Base.
            return GetBaseImages(req.ItemId, LayerType.Base);
        }

        [HttpPost]
        public IList<BaseImageInfo> FetchAllEligibleAppLayers()
        {
            logger.TraceFormat("GetAllEligibleAppLayers...");
            return webEnvObj.CreateProxy().GetAllEligibleAppLayers();
        }

        [HttpPost]
        public IList<BaseImageInfo> FetchAppLayersForCvds(ItemIdsRequest req)
        {
            logger.TraceFormat("GetAppLayersForCvds...");

            var cvdIds = req.ItemIds.Select(x => new PvdId(x)).ToList();
            var proxy = webEnvObj.CreateProxy();
            return proxy.GetAppLayersWithAssignStatusForCvds(cvdIds);
        }

        [HttpPost]
        public IList<BaseImageInfo> FetchAppLayersForCollections(ItemIdsRequest req)
        {
            logger.TraceFormat("GetAppLayersForCollections...");

            // Each long id is narrowed to int. In the default unchecked context, a value outside
            // int range wraps rather than throwing.
            var cvdIds = req.ItemIds.Select(x => new CollectionId((int)x)).ToList();
            var proxy = webEnvObj.CreateProxy();
            return proxy.GetAppLayersWithAssignStatusForCollections(cvdIds);
        }

        [HttpPost]
        public IList<BaseImageInfo> FetchUpdateCandidateAppLayersForDevice(ItemIdRequest req)
        {
            logger.TraceFormat("calling GetUpdateCandidateAppLayersForDevice. Params= {0}", req.ItemId);
            var proxy = webEnvObj.CreateProxy();
            return proxy.GetUpdateCandidateAppLayersForDevice(new ContainerId(req.ItemId));
        }

        /// <summary>
        /// Called by FetchAllBaseLayers. It passes both arguments straight to the proxy.
        /// </summary>
        IList<BaseImageInfo> GetBaseImages(long deviceId, LayerType layerType)
        {
            return webEnvObj.CreateProxy().GetBaseImages(deviceId, layerType);
        }

        [HttpPost]
        public IList<BaseImageInfo> FetchAppLayers(ItemIdRequest req)
        {
            logger.TraceFormat("GetAppLayers for CVD {0}", req.ItemId);
            var appLayers = webEnvObj.CreateProxy().GetAppLayers(new PvdId(req.ItemId));
            // Whatever count the server returned is overwritten with 1 on every layer before the
            // list goes back to the client.
            foreach (var imageInformation in appLayers)
            {
                imageInformation.NumOfLocalAssignedCvdsField = 1;
            }

            return appLayers;
        }

        [HttpPost]
        public void WakeupContainer(ItemIdRequest req)
        {
            var vdiId = new ContainerId(req.ItemId);
            // The proxy takes a list of containers, so the single id is wrapped in a one-element
            // list. The false flag is passed on as is.
            webEnvObj.CreateProxy().WakeUpContainer(new List<ContainerId>() { vdiId }, false);
        }

        public ValidationResult ValidateCaptureLayer(ItemIdRequest request)
        {
            var proxy = webEnvObj.CreateProxy();
            // The proxy result is cast. If it is not a ValidationResult, this throws
            // InvalidCastException.
            return (ValidationResult)proxy.ValidateStartAppLayerCapture(new ContainerId(request.ItemId));
        }

        [HttpPost]
        public ValidationResult ValidateCaptureBaseLayer(DeviceIdRequest request)
        {
            return ValidateCapture(request, LayerType.Base);
        }

        [HttpPost]
        public ValidationResult ValidateCaptureAppLayer(DeviceIdRequest request)
        {
            return ValidateCapture(request, LayerType.App);
        }

        /// <summary>
        /// Shared by the base and app validation actions. They differ only in the LayerType they
        /// pass.
        /// </summary>
        private ValidationResult ValidateCapture(DeviceIdRequest request, LayerType layerType)
        {
            logger.TraceFormat("ValidateCapture for DeviceId {0}, LayerType {1}...", request.DeviceId, layerType);
            return webEnvObj.CreateProxy().ValidateCaptureLayer(new ContainerId(request.DeviceId), layerType);
        }

        [HttpPost]
        public ValidationResult ValidateCreateReferenceCvdFromBi(DeviceAndBiVersionRequest request)
        {
            logger.TraceFormat("ValidateCaptureBaseLayer for DeviceId {0}, BaseLayer {1}...", request.ContainerId, request.PreviousBiVersion);
            // The server returns assignment and drive compatibility results separately. The helper
            // below merges them into one ValidationResult for the client.
            var result = webEnvObj.CreateProxy().ValidateCreateReferenceCvdFromBi(new ContainerId(request.ContainerId), request.PreviousBiVersion);
            IList<ValidationInfo> validationInfos = ((ValidationResult)result.AssignmentCompatibilityValidationResult).ValidationInfos;
            var driveValidationInfo = ((ValidationResult)result.DriveCompatibilityValidationResult).ValidationInfos.FirstOrDefault();
            if (driveValidationInfo != null)
            {
                validationInfos.Add(driveValidationInfo);
            }
            return GetValidationResultFromAssignmentAndDriveCompatibility(result);
        }

        /// <summary>
        /// Appends only the first drive-compatibility entry to the assignment entries; each cast
        /// gives a new list, so the results themselves are not changed.
        /// </summary>
        ValidationResult GetValidationResultFromAssignmentAndDriveCompatibility(AssignmentAndDriveCompatibilityValidationResult results)
        {
            IList<ValidationInfo> validationInfos = ((ValidationResult)results.AssignmentCompatibilityValidationResult).ValidationInfos;
            // FirstOrDefault yields null when the drive list is empty. In that case only the
            // assignment entries are returned.
            var driveValidationInfo = ((ValidationResult)results.DriveCompatibilityValidationResult).ValidationInfos.FirstOrDefault();
            if (driveValidationInfo != null)
            {
                validationInfos.Add(driveValidationInfo);
            }
            return new ValidationResult { ValidationInfos = validationInfos };
        }

        [HttpPost]
        public ILayerProperties FetchLayerProperties(ImageIdentifierRequest request)
        {
            logger.TraceFormat("LayerProperties for layer {0}", request.BiIdentifier);

            var proxy = webEnvObj.CreateProxy();
            // The inventory and license-key calls run in parallel on the same proxy. WaitAll
            // blocks until both finish and, if either throws, rethrows the failures as an
            // AggregateException. The Result reads below therefore never block.
            var machineInventoryTask = Task.Factory.StartNew(() => proxy.GetBiMachineInventory(request.BiIdentifier));
            var licenseKeysTask = Task.Factory.StartNew(() => proxy.GetBiLicenseKeys(request.BiIdentifier));
            Task.WaitAll(machineInventoryTask, licenseKeysTask);

            var result = new LayerProperties
            {
                LayerInventory  = machineInventoryTask.Result,
                LicenseKeys = licenseKeysTask.Result
            };
            return result;
        }

        [HttpPost]
        public void RemoveBaseImage(ImageIdentifiersRequest request)
        {
            // Reading Count here means a null BiIdentifiers list throws before the proxy is
            // called.
            logger.DebugFormat("RemoveBaseImage() {0} layers", request.BiIdentifiers.Count);
            var proxy = webEnvObj.CreateProxy();
            proxy.RemoveBaseImageVersion(request.BiIdentifiers);
        }

        public TaskInfo StartAppLayerCapture(CaptureLayerRequest request)
        {
            int volumeId = 0;
            // A missing VolumeId is sent as -1, otherwise its value is sent: null becomes -1, 3
            // stays 3.
            if (!request.VolumeId.HasValue)
                volumeId = -1;
            else
                volumeId = request.VolumeId.Value;

            var proxy = webEnvObj.CreateProxy();
            return proxy.StartAppLayerCapture(new ContainerId(request.ContainerId), request.PolicyId, volumeId);
        }

        public void UpdateLayerInfo(UpdateLayerRequest request)
        {
            logger.DebugFormat("UpdateLayerInfo {0}", request);
            var proxy = webEnvObj.CreateProxy();
            proxy.UpdateBaseImageInfo(request.ImageIdentifier, request.Name, request.Description);
        }

        public bool GetIsLayerNameUnique(string name)
        {
            // Queries for layers whose name equals the trimmed input, so "  App1 " is searched as
            // "App1". Only emptiness matters, so one row per page is enough. A null name throws at
            // Trim before any call.
            var pageProprties = new PageProperties
            {
                Filter = FilterExpressions.And(new[] { new FilterDescription(ElementProperties.BASE_IMAGE_NAME, QueryFilterOperator.Eq, name.Trim()) }),
                PageIndex = 0,
                PageSize = 1,
                SortDescription = new SortDescription(ElementProperties.BASE_IMAGE_NAME, ElementsOrder.ASCENDING)
            };

            return webEnvObj.CreateProxy().NextLayers(pageProprties).Elements.Count == 0;
        }

        [HttpPost]
        public TaskInfo SubmitCaptureBaseLayerWizard(CaptureLayerCommitRequest request)
        {
            logger.TraceFormat("calling SubmitCaptureBaseLayerWizard. Params= {0}", request);
            return CaptureLayerWizardCommit(request, LayerType.Base);
        }

        [HttpPost]
        public TaskInfo FinalizeAppLayerCaptureWizard(CaptureLayerCommitRequest request)
        {
            logger.TraceFormat("calling SubmitCaptureBaseLayerWizard. Params= {0}", request);
            return CaptureLayerWizardCommit(request, LayerType.App);
        }

        /// <summary>
        /// Shared by both wizard actions. The request fields, including the nullable BiId, go to
        /// CaptureLayer unchanged, along with the given layer type.
        /// </summary>
        TaskInfo CaptureLayerWizardCommit(CaptureLayerCommitRequest request, LayerType layerType)
        {
            var proxy = webEnvObj.CreateProxy();
            return proxy.CaptureLayer(request.CvdId, request.BiId, request.Name, request.Description, request.ImageVersionObj, layerType, request.LicenseKeys);
        }

        [HttpPost]
        public TaskInfo SubmitCreateReferenceCvdFromBiWizard(CreateReferenceCvdFromBiRequest request)
        {
            logger.TraceFormat("calling SubmitCreateReferenceCvdFromBiWizard. Params= {0}", request);
            // When the client sends no policy, the constant reference policy identifier is used.
            PolicyIdentifier policyIdentifier = request.policyIdentifier ?? Constants.TrustpointReferncePolicyIdentifier;
            var proxy = webEnvObj.CreateProxy();
            return proxy.CreateReferenceCvdFromBi(request.BaseImageIdentifier, new ContainerId(request.ContainerId), policyIdentifier);
        }

        [HttpPost]
        public IList<LicenseKey> RetrieveLicenseKeysFromCharacteristicsIfExist(DeviceAndBiVersionRequest request)
        {
            logger.TraceFormat("calling RetrieveLicenseKeysFromCharacteristicsIfExist. Params= {0}", request);
            var proxy = webEnvObj.CreateProxy();
            return proxy.GetLicenseKeysFromCharacteristicsIfExist(new ContainerId(request.ContainerId), request.PreviousBiVersion);
        }

        [HttpPost]
        public HttpResponseMessage ProgramFileBiDiff(ProgramFileBiDiffRequest req)
        {
            var proxy = webEnvObj.CreateProxy();
            var reqResult = proxy.ProgramFileBiDiff(req.SourceBiIdentifier, new[] { req.DestinationBiIdentifier });
            // The proxy returns raw deflate bytes. They are inflated in memory and then decoded as
            // UTF-8 text, so the bytes must be valid deflate data or CopyTo throws.
            byte[] deflatedResult;
            using (var compressedStream = new MemoryStream(reqResult))
            using (var decompressedStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
            using (var resultStream = new MemoryStream())
            {
                decompressedStream.CopyTo(resultStream);
                deflatedResult = resultStream.ToArray();
            }
                
            // The decoded diff is returned as an HTML string with status 200.
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Encoding.UTF8.GetString(deflatedResult), Encoding.UTF8, "text/html")
            };

            return httpResponseMessage;
        }

        [HttpPost]
        public void UpdateToThisVersion(UpdateToThisVersionRequest request)
        {
            // The log line reads Count on both lists, so a null CvdsToUpdate or BlockedCvdsIds
            // throws before any assignment.
            logger.DebugFormat("UpdateToThisVersion() {0} CVD(s), {1} blocked CVDs, {2} Base Image: ", request.CvdsToUpdate.Count, request.BlockedCvdsIds.Count, request.BiIdentifier);

            var proxy = webEnvObj.CreateProxy();

            request.BlockedCvdsIds.Select(id => new PvdId(id)).ToList();
            // Only CvdsToUpdate and the base image identifier reach AssignBi. The second argument
            // is null and the flag is false.
            proxy.AssignBi(request.CvdsToUpdate, null, request.BiIdentifier, false);
        }

        [HttpPost]
        public ChekIfUpdateRequiredResult CheckIfUpdateRequired(CheckIfUpdateRequiredRequest request)
        {
            logger.TraceFormat("calling CheckIfUpdateRequired. Params= {0}", request);
            var proxy = webEnvObj.CreateProxy();

            // Looks up the versions of the layer's ID and Version. If none come back, the
            // default-constructed result is returned without querying CVDs.
            IList<BaseImageInfo> allLayerVersions = proxy.GetBiVersions(request.BiIdentifier.ID, request.BiIdentifier.Version);

            var allLayerIds = allLayerVersions.Select(x => x.Id).ToList();

            // Return no update is needed if no layers were returned
            if (allLayerIds.Count == 0)
            {
                return new ChekIfUpdateRequiredResult();
            }

            // The requested version's Guid is added, so CVDs already on it are matched too and can
            // be reported as using this layer.
            allLayerIds.Add(request.BiIdentifier.Guid);


            // Builds a single In filter on field 2540 against every collected id.
            var filter = FilterExpressions.And(new[]
            {
                new FilterDescription
                {
                    Field = 2540,
                    Operator = QueryFilterOperator.In,
                    // Have to use cast<object> to avoid arrays with fixed/specific types of data construction
                    Value = allLayerIds.Cast<object>().ToArray()
                }
            });

            // Reads page 0 with up to 32767 CVDs, sorted by CVD id. Only this one page is
            // examined.
            var pageProperties = new PageProperties(new SortDescription(ElementProperties.CVD_ID, ElementsOrder.ASCENDING), filter, 0, 32767);
            QueryPage<ManagementCvdInfo> pageResult = proxy.NextAllPvds(pageProperties);

            // We need to return only cvds which are not using the layer we want to update, but are using other layers with the same id
            var cvdsUsingLayerToUpdateWithDifferentVersion = pageResult.Elements.Where(p => !p.ActualBaseImageIdentifier.Guid.Equals(request.BiIdentifier.Guid)).ToList();

            // Example: versions A and B exist and C is requested. A non-reference CVD on A goes to
            // UpdateRequired, a reference CVD on B goes to BlockedReference, and a CVD on C goes
            // to CvdsUsingThisLayer.
            var result = new ChekIfUpdateRequiredResult
            {
                UpdateRequiredManagementCvdInfos =  cvdsUsingLayerToUpdateWithDifferentVersion.Where(p => !p.Reference).ToList(),
                BlockedReferenceCvdsManagementCvdInfos =  cvdsUsingLayerToUpdateWithDifferentVersion.Where(p => p.Reference).ToList(),
                CvdsUsingThisLayerManagementCvdInfos = pageResult.Elements.Where(p => p.ActualBaseImageIdentifier.Guid.Equals(request.BiIdentifier.Guid)).ToList()
            };

            return result;
        }

        [HttpPost]
        public IList<LicenseKey> FetchBiLicenseKeys(ImageIdentifierRequest request)
        {
            logger.TraceFormat("FetchBiLicenseKeys for layer {0}", request.BiIdentifier);

            var proxy = webEnvObj.CreateProxy();
            return proxy.GetBiLicenseKeys(request.BiIdentifier);
        }

        [HttpPost]
        public void UpdateLayerLicenseKeys(UpdateLayerLicenseKeysRequest request)
        {
            logger.DebugFormat("FetchBiLicenseKeys for layer {0}", request.BiIdentifier);

            var proxy = webEnvObj.CreateProxy();
            // ChangedKeys is passed to the proxy as received. This action does no merging with the
            // existing keys.
            proxy.SetBiLicenseKeys(request.BiIdentifier, request.ChangedKeys);
        }
    }
}
