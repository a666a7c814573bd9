/*
 * Provisions pending devices in a batch and returns one OperationResult per requested id, in the
 * caller's order. Both DoProvisioning overloads follow the same path: query the ids as pending
 * containers, keep those without a PvdId, run compatibility validation, call the provisioning API
 * with the survivors, then re-read them and mark each that now has a PvdId as a success. One
 * overload applies a single domain to every device, and the other carries a domain per target
 * through ContainerIdDomainInfoPair. A results dictionary keyed by container id is passed through
 * every step, and each step overwrites entries in it, so the order of the steps decides the final
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Core
{
    public class PendingDeviceProvision
    {
        /// <summary>
        /// Chunk size for the "In" filter queries in GetPendingDevices and also the page size of
        /// each such query, so one call covers a whole chunk.
        /// </summary>
        private const int QueryPageSize = 500;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PendingDeviceProvision));
        /// <summary>
        /// Admin API used for every query, validation and provisioning call; set once by the
        /// constructor.
        /// </summary>
        private readonly IAdminApi api;

        public PendingDeviceProvision(IAdminApi adminApi)
        {
            api = adminApi;
        }

        /// <summary>
        /// Provisions pending devices that share one identityInfo. The domain is resolved once and
        /// reused for validation and provisioning of every device in the batch.
        /// </summary>
        public BatchResult DoProvisioning(Id[] pendingDevices,
                                          ImageId policyImageId,
                                          ImageId baseLayerImageId,
                                          ImageId[] appLayerImageIds,
                                          MachineIdentityInfo identityInfo,
                                          Id volumeId,
                                          bool ignoreWarnings,
                                          bool downloadOnly = false)
        {
            var domain = CommonUtil.GetDomainInfo(identityInfo, "identityInfo");

            // The volume is checked only when one is given; a null volumeId becomes -1 further
            // down.
            if (volumeId != null)
            {
                DeviceOperationUtil.ValidateVolume(volumeId, api, "volumeId", logger);
            }

            // results is keyed by id value; every later step reads or replaces entries in it, and
            // its final entries are what the method returns.
            var results = DeviceOperationUtil.InitOperationResults(pendingDevices, "pendingDevices");
            // Devices that already have a PvdId get a fault entry; the others come back as
            // candidates, each holding a provisional fault that validation later replaces.
            var deviceIds = GetValidPendingDeviceId(pendingDevices, results);

            // With no candidate left, the image identifiers are never resolved and the entries set
            // so far are returned unchanged.
            if (deviceIds.Any())
            {
                var policyIdentifier = DeviceOperationUtil.GetPolicyIdentifier(policyImageId, api, "policyImageId", logger);
                var baseIdentifier = CvdBatchOperationUtil.GetBaseLayerImageIdentifier(api, baseLayerImageId, logger);
                var appLayerIdentifier = CvdBatchOperationUtil.GetAppLayerImageIdentifiers(api, appLayerImageIds, logger);

                // Replaces the entry of each candidate and returns only those still marked as a
                // success; for example, candidates 7, 8 and 9 with a failing validation result for
                // 8 return 7 and 9.
                var validatedIds = ValidateProvisioning(api, deviceIds, baseIdentifier, appLayerIdentifier, domain, ignoreWarnings, results);
                // -1 is passed to the provisioning call when no volume was given.
                var volumeIdValue = volumeId != null
                                        ? (int)volumeId.IdValue
                                        : -1;

                // A throw here is only logged at debug level; devices the call did not provision
                // keep the entry validation set for them, since only the re-read below changes it.
                try
                {
                    if (validatedIds.Any())
                    {
                        logger.Trace("calling into BaseWithAppLayersProvisioning");
                        api.BaseWithAppLayersProvisioning(validatedIds, new List<ContainerId>(), baseIdentifier, appLayerIdentifier, policyIdentifier, domain, volumeIdValue, downloadOnly);
                        logger.Trace("returned from BaseWithAppLayersProvisioning");
                    }
                }
                catch (Exception e)
                {
                    logger.DebugFormat("failed to call BaseWithAppLayersProvisioning, error: {0}", e.Message);
                }

                // Re-reads the validated devices to find which of them now have a PvdId.
                var containerInfos = DeviceOperationUtil.GetDevices(validatedIds, api, logger);
                if (containerInfos != null)
                {
                    foreach (var containerInfo in containerInfos)
                    {
                        // Only containers with a positive PvdId and a positive container id count
                        // as provisioned; all others keep their validation entry.
                        if (containerInfo != null && containerInfo.PvdId != null && containerInfo.PvdId.Id > 0 && containerInfo.ContainerId != null && containerInfo.ContainerId.Id > 0)
                        {
                            var pendingDeviceId = containerInfo.PvdId.Id;
                            var containerId = containerInfo.ContainerId.Id;
                            if (results.ContainsKey(containerId))
                            {
                                results[containerId].Fault = null;
                                // Result switches from the value set by validation to the new
                                // PvdId.
                                results[containerId].Result = pendingDeviceId;
                                results[containerId].Success = true;
                            }
                        }
                    }
                }
            }

            // Rebuilds the results in request order; the dictionary indexer needs an entry for
            // every requested IdValue.
            var orderedResults = new OperationResult[pendingDevices.Length];
            for (var i = 0; i < pendingDevices.Length; i++)
            {
                orderedResults[i] = results[pendingDevices[i].IdValue];
            }

            return new BatchResult { results = orderedResults };
        }

        /// <summary>
        /// Per-target variant: each ProvisionTarget carries its own identityInfo, so domains travel
        /// with their container ids through validation and provisioning. The other steps match the
        /// overload above.
        /// </summary>
        public BatchResult DoProvisioning(ProvisionTarget[] pendingDevices,
                                          ImageId policyImageId,
                                          ImageId baseLayerImageId,
                                          ImageId[] appLayerImageIds,
                                          Id volumeId,
                                          bool ignoreWarnings,
                                          bool downloadOnly = false)
        {
            if (volumeId != null)
            {
                DeviceOperationUtil.ValidateVolume(volumeId, api, "volumeId", logger);
            }

            // Same keys as the other overload, taken from each target's PendingDeviceId.
            var pendingDeviceIds = pendingDevices.Select(p => p.PendingDeviceId).ToList();
            var results = DeviceOperationUtil.InitOperationResults(pendingDeviceIds, "pendingDevices");
            // Also resolves the domain of every target before the pending query runs.
            var deviceIdDomainPairs = GetValidPendingDeviceIdPairs(pendingDevices, results);

            if (deviceIdDomainPairs.Any())
            {
                var policyIdentifier = DeviceOperationUtil.GetPolicyIdentifier(policyImageId, api, "policyImageId", logger);
                var baseIdentifier = CvdBatchOperationUtil.GetBaseLayerImageIdentifier(api, baseLayerImageId, logger);
                var appLayerIdentifier = CvdBatchOperationUtil.GetAppLayerImageIdentifiers(api, appLayerImageIds, logger);

                // Returns the passing pairs, each still holding the domain of its own target.
                var validatedIdsPairs = ValidateProvisioning(api, deviceIdDomainPairs, baseIdentifier, appLayerIdentifier, ignoreWarnings, results);
                var volumeIdValue = volumeId != null
                                        ? (int)volumeId.IdValue
                                        : -1;

                try
                {
                    if (validatedIdsPairs.Any())
                    {
                        logger.Trace("calling into BaseWithAppLayersProvisioning");
                        // Domain info goes with each pair here instead of being one shared
                        // argument.
                        api.BaseWithAppLayersAndDomainInfoProvisioning(validatedIdsPairs, new List<ContainerId>(), baseIdentifier, appLayerIdentifier, policyIdentifier, volumeIdValue, downloadOnly);
                        logger.Trace("returned from BaseWithAppLayersProvisioning");
                    }
                }
                catch (Exception e)
                {
                    logger.DebugFormat("failed to call BaseWithAppLayersProvisioning, error: {0}", e.Message);
                }

                // The re-read takes bare container ids, so the domains are dropped here.
                var validatedIds = validatedIdsPairs.Select(p => p.ContainerId).ToList();
                var containerInfos = DeviceOperationUtil.GetDevices(validatedIds, api, logger);
                if (containerInfos != null)
                {
                    foreach (var containerInfo in containerInfos)
                    {
                        if (containerInfo != null && containerInfo.PvdId != null && containerInfo.PvdId.Id > 0 && containerInfo.ContainerId != null && containerInfo.ContainerId.Id > 0)
                        {
                            var pendingDeviceId = containerInfo.PvdId.Id;
                            var containerId = containerInfo.ContainerId.Id;
                            if (results.ContainsKey(containerId))
                            {
                                results[containerId].Fault = null;
                                results[containerId].Result = pendingDeviceId;
                                results[containerId].Success = true;
                            }
                        }
                    }
                }
            }

            var orderedResults = new OperationResult[pendingDevices.Length];
            for (int i = 0; i < pendingDevices.Length; i++)
            {
                orderedResults[i] = results[pendingDevices[i].PendingDeviceId.IdValue];
            }

            return new BatchResult { results = orderedResults };
        }

        /// <summary>
        /// Logs the count and then each validation result at trace level; a null list logs nothing.
        /// </summary>
        private static void PrintValidateResult(IList<AssignmentCompatibilityValidationResult> results)
        {
            if (results != null)
            {
                logger.TraceFormat("validation results count: {0}", results.Count());
                foreach (var result in results)
                {
                    logger.TraceFormat("{0}", result);
                }
            }
        }

        /// <summary>
        /// Validates ids against the images with one shared domain and leaves an entry in
        /// operationResults for every id. If the validation call throws, the error is only logged
        /// and every id is treated as passing.
        /// </summary>
        private static IList<ContainerId> ValidateProvisioning(IAdminApi adminApi, IList<ContainerId> ids, ImageIdentifier baseImage, IList<ImageIdentifier> appLayerImages, DomainInfo domain, bool ignoreWarnings, Dictionary<long, OperationResult> operationResults)
        {
            IList<AssignmentCompatibilityValidationResult> validationResults = null;
            try
            {
                logger.Trace("calling into ValidateBiWithAppLayersProvisioning");
                validationResults = adminApi.ValidateBiWithAppLayersProvisioning(ids, baseImage, appLayerImages, domain);
                PrintValidateResult(validationResults);
                logger.Trace("returned from ValidateBiWithAppLayersProvisioning");
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed to call ValidateBiWithAppLayersProvisioning, error: {0}", e.Message);
            }

            var validationResultsIDs = new HashSet<long>();
            // Each returned result overwrites the entry of its ElementId through
            // ParseValidateMigrationResult with ignoreWarnings, even when that ElementId is not in
            // ids.
            if (validationResults != null)
            {
                foreach (var v in validationResults)
                {
                    var id = v.ElementId;
                    validationResultsIDs.Add(id);
                    operationResults[id] = TypesConverter.ParseValidateMigrationResult(v, ignoreWarnings);
                }
            }

            // Ids with no validation result pass with Result set to their container id, which also
            // replaces the provisional fault from GetValidPendingDeviceId.
            foreach (var containerId in ids)
            {
                var id = containerId.Id;
                if (!validationResultsIDs.Contains(id))
                {
                    operationResults[id] = new OperationResult
                    {
                        Result = id,
                        Success = true,
                        Fault = null
                    };
                }
            }

            // Every id has an entry here, because one of the two loops above has set it.
            return ids.Where(i => operationResults[i.Id].Success).ToList();
        }

        /// <summary>
        /// Same as the overload above, but each id carries its own domain: validation receives the
        /// pairs, and the ids that pass are paired again with their domain.
        /// </summary>
        private static IList<ContainerIdDomainInfoPair> ValidateProvisioning(IAdminApi adminApi, IList<ContainerIdDomainInfoPair> idPairs, ImageIdentifier baseImage, IList<ImageIdentifier> appLayerImages, bool ignoreWarnings, Dictionary<long, OperationResult> operationResults)
        {
            IList<AssignmentCompatibilityValidationResult> validationResults = null;
            // Keyed by the ContainerId instances of idPairs, the same instances looked up at the
            // end; ToDictionary throws on duplicate keys.
            var devDictionary = idPairs.ToDictionary(p => p.ContainerId, p => p.DomainInfo);

            try
            {
                logger.Trace("calling into ValidateBiWithAppLayersProvisioning");
                validationResults = adminApi.ValidateBiWithAppLayersAndDomainInfoProvisioning(idPairs, baseImage, appLayerImages);
                PrintValidateResult(validationResults);
                logger.Trace("returned from ValidateBiWithAppLayersProvisioning");
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed to call ValidateBiWithAppLayersProvisioning, error: {0}", e.Message);
            }

            var validationResultsIDs = new HashSet<long>();
            if (validationResults != null)
            {
                foreach (var v in validationResults)
                {
                    var id = v.ElementId;
                    validationResultsIDs.Add(id);
                    operationResults[id] = TypesConverter.ParseValidateMigrationResult(v, ignoreWarnings);
                }
            }

            var containerIds = idPairs.Select(p => p.ContainerId).ToList();
            foreach (var containerId in containerIds)
            {
                var id = containerId.Id;
                if (!validationResultsIDs.Contains(id))
                {
                    operationResults[id] = new OperationResult
                    {
                        Result = id,
                        Success = true,
                        Fault = null
                    };
                }
            }

            // Keeps the input order of idPairs and restores each passing id's domain from
            // devDictionary.
            return containerIds.Where(i => operationResults[i.Id].Success).Select(i => new ContainerIdDomainInfoPair { ContainerId = i, DomainInfo = devDictionary[i]}).ToList();
        }

        /// <summary>
        /// Queries the pending devices in chunks of QueryPageSize ids with an "In" filter. For
        /// example, 1,200 ids take three calls of 500, 500 and 200. An exception stops the loop and
        /// is rethrown to the caller.
        /// </summary>
        private IEnumerable<ContainerInfo> GetPendingDevices(IEnumerable<Id> pendingDevices)
        {
            // Ids are boxed to object so each chunk can be passed as the FilterDescription value
            // array.
            var pageIds = pendingDevices.Select(id => (object)id.IdValue).ToList();
            var containerInfos = new List<ContainerInfo>();
            try
            {
                while (pageIds.Any())
                {
                    var page = pageIds.Take(QueryPageSize).ToArray();
                    
                    // PageIndex stays 1 because a chunk holds at most QueryPageSize ids, so all of
                    // its matches fit on one page of that size.
                    var queryPage = api.NextContainers(ContainerType.Pending,
                        new PageProperties
                        {
                            Filter =
                                FilterExpressions.Single(new FilterDescription(
                                                                ElementProperties.CONTAINER_ID,
                                                                QueryFilterOperator.In,
                                                                page)),
                            PageIndex = 1,
                            PageSize = QueryPageSize
                        });

                    // A null page or element list adds nothing for that chunk, and the loop goes
                    // on to the next one.
                    if (queryPage != null && queryPage.Elements != null)
                    {
                        containerInfos.AddRange(queryPage.Elements);
                    }

                    // Drops the chunk just queried; an empty input makes no call and returns an
                    // empty list.
                    pageIds = pageIds.Skip(QueryPageSize).ToList();
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat(String.Format("failed to call NextContainers, error: {0}", e.Message));
                throw;
            }

            return containerInfos;
        }

        /// <summary>
        /// Sorts the queried pending containers: those with a PvdId get a NotPendingDevice fault,
        /// and the rest get a provisional FailedProvision fault and are returned as candidates. Ids
        /// the query did not return keep their initial entry, and only ids already in results are
        /// considered.
        /// </summary>
        private IList<ContainerId> GetValidPendingDeviceId(IEnumerable<Id> pendingDevices, Dictionary<long, OperationResult> results)
        {
            var containerInfos = GetPendingDevices(pendingDevices);
            if (containerInfos == null)
            {
                return null;
            }

            IList<ContainerId> validContainerIds = new List<ContainerId>();
            foreach (var containerInfo in containerInfos)
            {
                // Containers with a null or non-positive id are skipped.
                if (containerInfo != null && containerInfo.ContainerId != null && containerInfo.ContainerId.Id > 0)
                {
                    var containerId = containerInfo.ContainerId.Id;
                    if (results.ContainsKey(containerId))
                    {
                        if (containerInfo.PvdId != null)
                        {
                            results[containerId].Fault = new Faults.MethodFault(
                                String.Format(Strings.NotPendingDevice, containerId));
                        }
                        else
                        {
                            results[containerId].Fault = new Faults.MethodFault(
                                String.Format(Strings.FailedProvision, containerId));
                            // A new ContainerId holding only the id value is built for the
                            // candidate list.
                            validContainerIds.Add(new ContainerId { Id = containerId });
                        }
                    }
                }
            }

            return validContainerIds;
        }

        /// <summary>
        /// Same sorting as GetValidPendingDeviceId, but each candidate is paired with the domain of
        /// its own target.
        /// </summary>
        private IList<ContainerIdDomainInfoPair> GetValidPendingDeviceIdPairs(ProvisionTarget[] pendingDevices, Dictionary<long, OperationResult> results)
        {
            // Domains are resolved for every target, including ones that turn out not to be
            // pending; duplicate PendingDeviceId values make ToDictionary throw.
            var idToDomainDictionary = pendingDevices.ToDictionary(p => p.PendingDeviceId.IdValue,
                                                                   p => CommonUtil.GetDomainInfo(p.IdentityInfo,
                                                                                    "identityInfo"));

            var containerInfos = GetPendingDevices(pendingDevices.Select(p => p.PendingDeviceId));
            if (containerInfos == null)
            {
                return null;
            }

            IList<ContainerIdDomainInfoPair> validContainerIdPairs = new List<ContainerIdDomainInfoPair>();
            foreach (var containerInfo in containerInfos)
            {
                if (containerInfo != null && containerInfo.ContainerId != null && containerInfo.ContainerId.Id > 0)
                {
                    var containerId = containerInfo.ContainerId.Id;
                    if (results.ContainsKey(containerId))
                    {
                        if (containerInfo.PvdId != null)
                        {
                            results[containerId].Fault = new Faults.MethodFault(
                                String.Format(Strings.NotPendingDevice, containerId));
                        }
                        else
                        {
                            results[containerId].Fault = new Faults.MethodFault(
                                String.Format(Strings.FailedProvision, containerId));
                            // Reuses the returned ContainerId object, and looks up the domain by
                            // its id value.
                            validContainerIdPairs.Add(new ContainerIdDomainInfoPair { ContainerId = containerInfo.ContainerId, DomainInfo = idToDomainDictionary[containerId] });
                        }
                    }
                }
            }

            return validContainerIdPairs;
        }
    }
}
