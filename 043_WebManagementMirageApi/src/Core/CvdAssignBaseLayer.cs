using System;
using System.Collections.Generic;
using System.Linq;
using Web.Common;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Types;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Web.Management.MirageApi.Core
{
    public class CvdAssignBaseLayer
    {
        private readonly IAdminApi api;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdAssignBaseLayer));

        /// <summary>
        /// initial CvdAssignBaseLayer
        /// </summary>
        /// <param name="adminApi">the admin client</param>
        public CvdAssignBaseLayer(IAdminApi adminApi)
        {
            api = adminApi;
        }

        /// <summary>
        /// assign base layer
        /// </summary>
        /// <param name="cvdIds">id of cvds</param>
        /// <param name="baseImage">base image</param>
        /// <param name="ignoreWarnings">should ignore warnings</param>
        /// <param name="downloadOnly">should do it async</param>
        /// <returns>operation result for each vm id</returns>
        public BatchResult DoAssign(Id[] cvdIds, ImageId baseImage, bool ignoreWarnings, bool downloadOnly)
        {
            // Builds one result per requested id, keyed by id value; the id checks and duplicate
            // handling happen inside this call, before any server work.
            var results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            // Throws ArgumentException when the image cannot be found or is not a base layer, so
            // an invalid image fails the whole batch before any device is touched.
            var baseImageId = CvdBatchOperationUtil.GetBaseLayerImageIdentifier(api, baseImage, logger);
            var cvdInfos = CvdBatchOperationUtil.GetCvdsFromId(cvdIds, api).ToList();
            // Only the devices that pass validation go on to assignment; the rest already hold
            // their failure in results.
            var assignCvdInfos = ValidateBiAssignment(cvdInfos, baseImageId, ignoreWarnings, downloadOnly, results);

            if (assignCvdInfos.Any())
            {
                ProcessCvds(assignCvdInfos, baseImageId, downloadOnly, results);
            }

            // Results come back in the order of the input ids, read from the dictionary by id
            // value.
            var result = new BatchResult { results = new OperationResult[cvdIds.Length] };

            for (var i = 0; i < cvdIds.Length; i++)
            {
                result.results[i] = results[cvdIds[i].IdValue];
            }
            return result;
        }

        /// <summary>
        /// seperate vm into plain pvms and reference pvms , and call api to assign
        /// reference assignment
        /// </summary>
        /// <param name="cvdInfos">cvd informations</param>
        /// <param name="baseImageId">base image id</param>
        /// <param name="downloadOnly">is async</param>
        /// <param name="results">the result dict</param>
        private void ProcessCvds(IEnumerable<ManagementCvdInfo> cvdInfos, ImageIdentifier baseImageId, bool downloadOnly, Dictionary<long, OperationResult> results)
        {
            IList<PvdId> cvdIds = new List<PvdId>();
            IList<PvdId> referenceCvdIds = new List<PvdId>();

            foreach (var pvdInfo in cvdInfos)
            {
                // Reference devices need their own call, which takes no downloadOnly flag.
                if (pvdInfo.Reference)
                {
                    referenceCvdIds.Add(pvdInfo.PvdId);
                }
                else
                {
                    cvdIds.Add(pvdInfo.PvdId);
                }
            }

            // The two calls run one after the other and both write into the same results
            // dictionary; an empty list makes its call return early.
            RealProcessCvds(cvdIds, baseImageId, (cvds, biid) => api.AssignBi(cvds, null, biid, downloadOnly), results);
            RealProcessCvds(referenceCvdIds, baseImageId, (cvds, biid) => api.AssignBiToReference(cvds, null, biid), results);
        }

        /// <summary>
        /// really to call api to assign, and set result according task state
        /// </summary>
        /// <param name="cvdIds">the cvd ids</param>
        /// <param name="imageId">the imageId</param>
        /// <param name="assignBi">assign function to use</param>
        /// <param name="cvdOperationResults">the result dict</param>
        private void RealProcessCvds(IList<PvdId> cvdIds, ImageIdentifier imageId, Func<IList<PvdId>, ImageIdentifier, TaskInfo> assignBi, IDictionary<long, OperationResult> cvdOperationResults)
        {
            // Skips the server call and the assignment query when this group has no devices.
            if (!cvdIds.Any())
            {
                return;
            }
            TaskInfo task = null;
            try
            {
                logger.TraceFormat("Before calling {0}", assignBi.Method.Name);
                // A thrown call leaves task null and marks every device of this group as failed.
                task = assignBi(cvdIds, imageId);
                logger.TraceFormat("After calling {0}", assignBi.Method.Name);
            }
            catch (Exception e)
            {
                logger.DebugFormat("failed to call {0}, error: {1}", assignBi.Method.Name, e.Message);
                CvdBatchOperationUtil.SetOperationResults(cvdIds, false, cvdOperationResults, Strings.BaseLayerAssignFailedErrors);
            }
            if (task != null)
            {
                // Only these ids can be marked failed by the task's assignments; other entries in
                // the dictionary are left as they are.
                var assigmentCvds = cvdIds.Select(c => c.Id).ToArray();
                CvdBatchOperationUtil.UpdateResultAccordingTaskAssignments(task, assigmentCvds,
                    cvdOperationResults, api, logger, Strings.BaseLayerAssignFailedErrors);
            }
        }

        /// <summary>
        /// do assign validation
        /// </summary>
        /// <param name="cvdInfos">cvds to validate</param>
        /// <param name="baseImage">base image identifier</param>
        /// <param name="ignoreWarnings">should ignore warnings</param>
        /// <param name="downloadOnly">should do it async</param>
        /// <param name="cvdOperationResults">the result dict</param>
        /// <returns></returns>
        private IList<ManagementCvdInfo> ValidateBiAssignment(IList<ManagementCvdInfo> cvdInfos, ImageIdentifier baseImage,
            bool ignoreWarnings, bool downloadOnly, Dictionary<long, OperationResult> cvdOperationResults)
        {
            // Null or empty input is returned as is, and no validation call is made.
            if (cvdInfos == null || cvdInfos.Count == 0)
            {
                return cvdInfos;
            }

            var cvdIds = cvdInfos.Select(c => c.PvdId).ToList();
            IList<AssignmentCompatibilityValidationResult> validateResults = null;
            // Marks every device as successful first, so a device the validator does not report on
            // is still assigned.
            CvdBatchOperationUtil.SetOperationResultsAsSuccess(cvdIds, cvdOperationResults);

            try
            {
                logger.TraceFormat("Before calling ValidateLayersAssignment to validate {0} assignments", cvdIds.Count);
                // Validates the base layer alone; both app layer lists are empty.
                validateResults = api.ValidateLayersAssignment(cvdIds, baseImage,
                    new List<ImageIdentifier>(), new List<ImageIdentifier>(), downloadOnly);
                logger.TraceFormat("After calling ValidateLayersAssignment to validate {0} assignments", cvdIds.Count);
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed to call ValidateLayersAssignment, error {0}", e.Message);
                throw;
            }

            if (validateResults != null)
            {
                foreach (var result in validateResults)
                {
                    logger.DebugFormat("validation result is {0}", result.Description);
                    // A device named in the validation results gets its outcome from the
                    // converter, where ignoreWarnings decides whether warnings count as failure.
                    cvdOperationResults[result.ElementId] = TypesConverter.ParseValidateMigrationResult(result, ignoreWarnings);
                }
            }

            // only return the cvds which is ok for assignment
            return cvdInfos.Where(p => cvdOperationResults[p.PvdId.Id].Success).ToList();
        }
    }
}
