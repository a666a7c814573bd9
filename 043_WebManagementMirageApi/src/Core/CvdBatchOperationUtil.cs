/*
 * Static helpers for batch device operations that share one dictionary of results keyed by device
 * id, which callers create with InitOperationResults and later methods change in place.
 * GetBaseLayerImageIdentifier and GetAppLayerImageIdentifiers turn public image ids into image
 * identifiers through the admin API and throw ArgumentException when a layer cannot be resolved.
 * SetOperationResultsAsSuccess resets entries before validation, SetOperationResults marks a whole
 * group after a failed call, and UpdateResultAccordingTaskAssignments reads a task's assignments
 * page by page and can only turn a result into a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Web.Common;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Types;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Ralsalia.Common;
using AssignmentStatus = Ralsalia.Common.SerializedObjects.AssignmentStatus;
using ImageVersion = Ralsalia.Common.SerializedObjects.ImageVersion;

namespace Web.Management.MirageApi.Core
{
    public abstract class CvdBatchOperationUtil
    {
        /// <summary>
        /// Passed as the last argument of QueryUtil.BringPages when reading the assignments of a
        /// task.
        /// </summary>
        public static readonly int maxTaskPage = 1000;

        /// <summary>
        /// Get managementPvdInfo informations from factory by ids
        /// </summary>
        /// <param name="cvdIds">cvds to get</param>
        /// <param name="api">api to use</param>
        /// <param name="pageSize">pageSize to use, default 500</param>
        /// <returns>managementPvdInfos</returns>
        public static IEnumerable<ManagementCvdInfo> GetCvdsFromId(IEnumerable<Id> cvdIds, IAdminApi api, int pageSize = 500)
        {
            // Delegates the lookup, giving api.NextPvds as the page source and CVD_ID as the
            // property the ids are matched on.
            return BatchOperationUtil.GetEntitiesFromId(cvdIds, api.NextPvds, ElementProperties.CVD_ID);
        }

        /// <summary>
        /// Init operationResults and validate cvdIds
        /// </summary>
        /// <param name="cvdIds">cvds to update tasks</param>
        /// <returns>result dict</returns>
        public static Dictionary<long, OperationResult> InitOperationResults(ICollection<Id> cvdIds)
        {
            return BatchOperationUtil.InitOperationResults(cvdIds, "cvdIds", Strings.CvdIdMustHasIdValue, Strings.DupCvdId, Strings.CvdNotExists);
        }

        /// <summary>
        /// set all results in dict as success/failed according method response
        /// </summary>
        /// <param name="cvdIds">ids to set result</param>
        /// <param name="success">should success</param>
        /// <param name="results">results to update</param>
        /// <param name="methodFaultMessage">indicates the method fault</param>
        /// <returns>is success</returns>
        public static bool SetOperationResults(IEnumerable<PvdId> cvdIds, bool success, IDictionary<long, OperationResult> results, string methodFaultMessage="")
        {
            // The flag must agree with the message: success needs an empty message and failure a
            // non-empty one. For example, SetOperationResults(ids, false, results) with the
            // default message returns false and changes nothing; a null id list also returns
            // false.
            if (cvdIds == null || success != (methodFaultMessage == ""))
            {
                return false;
            }
            foreach (var cvdId in cvdIds)
            {
                var cid = cvdId.Id;
                // Indexes the dictionary directly, so every id must already have an entry or
                // KeyNotFoundException is thrown.
                results[cid].Success = success;
                // The message is a format string filled with the device id, so a {0} placeholder
                // shows the id, such as 42.
                results[cid].Fault = methodFaultMessage == "" ? null : new MethodFault(string.Format(methodFaultMessage, cid));
            }
            return true;
        }
        
        /// <summary>
        /// Get BI id from imageId api
        /// </summary>
        /// <param name="api">Image Api</param>
        /// <param name="baseLayerImageId">base layer image id in public</param>
        /// <param name="logger">logger</param>
        /// <returns>base identifier</returns>
        public static ImageIdentifier GetBaseLayerImageIdentifier(IAdminApi api, ImageId baseLayerImageId, ILogger logger)
        {
            CommonUtil.ValidateImageId(baseLayerImageId, "baseLayerImageId");
            BaseImageInfo info = null;
            try
            {
                // An exception here is only logged, so a failed call and a missing image both end
                // in the BaseLayerNotExist exception below.
                info = api.GetBaseImage(new ImageIdentifier((int)baseLayerImageId.Id.IdValue, CommonUtil.ToImageVersion(baseLayerImageId.Version)));
            }
            catch (Exception e)
            {
                logger.DebugFormat("failed to call GetBaseImage, error: {0}", e.Message);
            }
            if (info == null || info.BiIdentifier == null)
            {
                throw new ArgumentException(string.Format(Strings.BaseLayerNotExist, CommonUtil.ImageIdStr(baseLayerImageId)), "baseLayerImageId");
            }
            // An image that exists but whose layer type is not Base is rejected with a different
            // message.
            if (info.LayerType != LayerType.Base)
            {
                throw new ArgumentException(string.Format(Strings.NotBaseLayer, CommonUtil.ImageIdStr(baseLayerImageId)), "baseLayerImageId");
            }
            return info.BiIdentifier;
        }
        
        /// <summary>
        /// Get BI Ids
        /// </summary>
        /// <param name="api">Image Api</param>
        /// <param name="appLayerImageIds">app layer image Ids in public</param>
        /// <param name="logger">logger</param>
        /// <returns></returns>
        public static IList<ImageIdentifier> GetAppLayerImageIdentifiers(IAdminApi api, ICollection<ImageId> appLayerImageIds, ILogger logger)
        {
            // Null or empty input returns an empty list without calling the API.
            if (appLayerImageIds == null || appLayerImageIds.Count == 0)
            {
                return new List<ImageIdentifier>();
            }
            // Matching uses the string from CommonUtil.ImageIdStr, applied both to the identifiers
            // the API returns and to the requested ImageIds.
            var appLayerImageIdentifiers = new Dictionary<string, ImageIdentifier>();

            // get app layer identifiers
            var imageIdentifiers = new List<ImageIdentifier>();
            foreach (var appLayerImage in appLayerImageIds)
            {
                CommonUtil.ValidateImageId(appLayerImage, "appLayerImageIds");
                imageIdentifiers.Add(new ImageIdentifier((int)appLayerImage.Id.IdValue, new ImageVersion(appLayerImage.Version.Major, appLayerImage.Version.Minor)));
            }
            List<BaseImageInfo> baseImages = new List<BaseImageInfo>();
            try
            {
                var layerTypeFilter = new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE, QueryFilterOperator.Eq, 1);
                // Ids are queried in batches of 500, each one a single page of size 500; for
                // example, 1200 ids take three calls with 500, 500 and 200 id-and-version pairs.
                while (imageIdentifiers.Any())
                {
                    var fes = new List<FilterExpression>();
                    var currentIds = imageIdentifiers.Take(500);
                    foreach (var imageIdentifier in currentIds)
                    {
                        var idFilter = new FilterDescription(ElementProperties.BASE_IMAGE_ID, QueryFilterOperator.Eq, imageIdentifier.ID);
                        var versionFilter = new FilterDescription(ElementProperties.BASE_IMAGE_VERSION, QueryFilterOperator.Eq, imageIdentifier.Version);
                        fes.Add(FilterExpressions.And(idFilter, versionFilter));
                    }
                    // The filter requires the layer-type condition and any one of the
                    // id-and-version pairs of this batch.
                    var page = new PageProperties   // page that filters base images with type In Layer and proper identifiers.
                    {
                        Filter = FilterExpressions.And(FilterExpressions.Single(layerTypeFilter), FilterExpressions.Or(new FilterDescription[0], fes)),
                        PageIndex = 1,
                        PageSize = 500
                    };
                    var resultPage = api.NextBIs(page);
                    if (resultPage != null && resultPage.Elements != null)
                    {
                        baseImages.AddRange(resultPage.Elements);
                    }
                    // Dropping the first 500 shrinks the list so the loop ends once every batch
                    // has been sent.
                    imageIdentifiers = imageIdentifiers.Skip(500).ToList();
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining batches; images collected so far are kept, and
                // layers left unresolved are reported as not existing below.
                logger.DebugFormat("failed to call NextBIs, error: {0}", e.Message);
            }
            if (baseImages == null)
            {
                throw new ArgumentException(Strings.InvalidAppLayers, "appLayerImageIds");
            }
            // Entries with no identifier, a non-positive ID or no version are ignored, and for a
            // repeated key the first identifier is kept.
            foreach (var baseImage in baseImages)
            {
                if (baseImage != null && baseImage.BiIdentifier != null && baseImage.BiIdentifier.ID > 0 && baseImage.BiIdentifier.Version != null)
                {
                    string baseImageIdfr = CommonUtil.ImageIdStr(baseImage.BiIdentifier);
                    if (!appLayerImageIdentifiers.ContainsKey(baseImageIdfr))
                    {
                        appLayerImageIdentifiers[baseImageIdfr] = baseImage.BiIdentifier;
                    }
                }
            }
            List<ImageIdentifier> validBaseImageList = new List<ImageIdentifier>();
            string invalidAppLayer = "";
            // Walking the requested ids keeps the output in input order, and a requested id listed
            // twice appears twice in the result.
            foreach (var appLayerImageId in appLayerImageIds)
            {
                string imageIdStr = CommonUtil.ImageIdStr(appLayerImageId);
                if (!appLayerImageIdentifiers.ContainsKey(imageIdStr))
                {
                    invalidAppLayer += string.Format(Strings.AppLayerNotExist, CommonUtil.ImageIdStr(appLayerImageId));
                    continue;
                }
                validBaseImageList.Add(appLayerImageIdentifiers[imageIdStr]);
            }
            // The exception is thrown only after every requested id is checked, so its message
            // joins the AppLayerNotExist text of every missing layer.
            if (invalidAppLayer != "")
            {
                throw new ArgumentException(invalidAppLayer, "appLayerImageIds");
            }
            return validBaseImageList;
        }
        
        /// <summary>
        /// update results according task assignments.
        /// </summary>
        /// <param name="task">assign task</param>
        /// <param name="assigmentCvds">the assigment cvds</param>
        /// <param name="cvdOperationResults">cvds to update tasks</param>
        /// <param name="api">admin api to use</param>
        /// <param name="logger">logger to use</param>
        /// <param name="failError">the fail error</param>
        public static void UpdateResultAccordingTaskAssignments(TaskInfo task, IEnumerable<long> assigmentCvds,
            IDictionary<long, OperationResult> cvdOperationResults, IAdminApi api, ILogger logger, string failError)
        {
            // With no assignments for the task, every result keeps the value it had.
            var assignments = QueryAssignments(task, api, logger).ToList();
            if (!assignments.Any())
            {
                return;
            }
            // Groups the assignments by device id, because one device can have several assignments
            // in a task.
            IDictionary<long, IList<AssignmentInfo>> assignmentInfos = new Dictionary<long, IList<AssignmentInfo>>();
            foreach (var assignment in assignments)
            {
                var pvdId = assignment.PvdId.Id;
                if (!assignmentInfos.ContainsKey(pvdId))
                {
                    assignmentInfos[pvdId] = new List<AssignmentInfo>();
                }
                assignmentInfos[pvdId].Add(assignment);
            }
            // Only the given ids are checked; a device with no assignment in the task keeps its
            // current result.
            foreach (var pvdId in assigmentCvds)
            {
                if (!assignmentInfos.ContainsKey(pvdId))
                {
                    continue;
                }
                var info = assignmentInfos[pvdId];
                // Indexes directly, so each id passed in must have an entry in the dictionary.
                var pvdOperationResult = cvdOperationResults[pvdId];
                // Any Rejected, Blocked or Cancelled assignment marks the device as failed; other
                // statuses leave the result unchanged. The fault text is failError filled with the
                // device id, followed by a description of those failed assignments.
                var actualFailed = info.Where(a => a.Status == (int)AssignmentStatus.Rejected || a.Status == (int)AssignmentStatus.Blocked || a.Status == (int)AssignmentStatus.Cancelled).ToList();
                if (actualFailed.Any())
                {
                    pvdOperationResult.Success = false;
                    var failMessage = string.Format(failError, pvdId);
                    pvdOperationResult.Fault = new MethodFault(failMessage + TypesConverter.ToAssignmentFaultDescription(actualFailed));
                }
            }
        }

        private static IEnumerable<AssignmentInfo> QueryAssignments(TaskInfo task, IAdminApi api, ILogger logger)
        {
            // Assignments are selected by the task id and sorted by the same property.
            var taskFilter = new FilterDescription(ElementProperties.ASSIGNMENT_TASK_ID, QueryFilterOperator.Eq, task.TaskId.Id);
            var idSorter = new SortDescription { SortBy = ElementProperties.ASSIGNMENT_TASK_ID };

            logger.DebugFormat("Before calling NextAssignments from management server");
            bool total;
            IEnumerable<AssignmentInfo> assignmentInfos = QueryUtil.BringPages(api.NextAssignments,
                FilterExpressions.Single(taskFilter), out total, idSorter, null, maxTaskPage);
            logger.DebugFormat("After calling NextAssignments from management server");
            return assignmentInfos;
        }

        /// <summary>
        /// set all results as success
        /// and remove the error message if exist
        /// </summary>
        /// <param name="cvdIds">cvds to set and mark success</param>
        /// <param name="cvdOperationResults">results to update</param>
        public static void SetOperationResultsAsSuccess(IList<PvdId> cvdIds, Dictionary<long, OperationResult> cvdOperationResults)
        {
            // Ids without an entry are skipped here, whereas SetOperationResults would throw for
            // them.
            foreach (var cvdId in cvdIds)
            {
                if (cvdOperationResults.ContainsKey(cvdId.Id))
                {
                    cvdOperationResults[cvdId.Id].Success = true;
                    cvdOperationResults[cvdId.Id].Fault = null;
                }
            }
        }
    }
}
