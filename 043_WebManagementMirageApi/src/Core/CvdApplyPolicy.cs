/*
 * Applies one policy version to a batch of CVDs and reports a per-id result in the caller's order.
 * The policy is resolved first. Results are seeded through CvdBatchOperationUtil, and the CVDs are
 * fetched in chunks of 500. CVDs that are archived, auto-suspending or already on that policy
 * version are faulted and skipped. The rest are split by the Reference flag and sent through two
 * separate assign calls, whose faults are captured rather than thrown. Success is then decided by
 * fetching the CVDs again and checking their stored policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.ServiceModel;

namespace Web.Management.MirageApi.Core
{
    public class CvdApplyPolicy
    {
        /// <summary>
        /// A static logger is shared by all instances; it is used only to trace assign faults.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdApplyPolicy));
        private readonly IAdminApi api;

        public CvdApplyPolicy(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        public BatchResult DoWork(Id[] cvdIds, ImageId policyId)
        {
            // Validating the policy before anything else means a missing or malformed policy
            // throws before any CVD is queried or changed.
            PolicyInfo policy = ValidatePolicy(policyId);
            Dictionary<long, OperationResult> results = CvdBatchOperationUtil.InitOperationResults(cvdIds);
            IEnumerable<ManagementCvdInfo> cvds = CvdBatchOperationUtil.GetCvdsFromId(cvdIds, api, 500);
            IList<ManagementCvdInfo> workItems = new List<ManagementCvdInfo>();
            foreach (ManagementCvdInfo cvd in cvds)
            {
                if (null == cvd)
                {
                    continue;
                }
                // A CVD with no container is treated as archived and cannot take a policy.
                if (null == cvd.ContainerId)
                {
                    results[cvd.PvdId.Id].Fault = new MethodFault(string.Format(Strings.CannotApplyPolicyToArchivedCvd, cvd.PvdId.Id));
                    continue;
                }
                if (IsAutoSuspended(cvd.ContainerState))
                {
                    results[cvd.PvdId.Id].Fault = new MethodFault(string.Format(Strings.CvdDeviceStateInvalid, cvd.PvdId.Id));
                    continue;
                }
                // The match needs the same policy ID, major and minor. The same ID at 2.0 against
                // a requested 2.1 still proceeds to assignment.
                if (null != cvd.PolicyIdentifier && null != cvd.PolicyIdentifier.Version &&
                    cvd.PolicyIdentifier.ID == policy.PolicyIdentifier.ID &&
                    cvd.PolicyIdentifier.Version.Major == policy.PolicyIdentifier.Version.Major &&
                    cvd.PolicyIdentifier.Version.Minor == policy.PolicyIdentifier.Version.Minor)
                {
                    results[cvd.PvdId.Id].Fault = new MethodFault(string.Format(Strings.PolicyAlreadyApplied, CommonUtil.ImageIdStr(policy.PolicyIdentifier), cvd.PvdId.Id));
                    continue;
                }
                
                workItems.Add(cvd);
            }
            {
                // Reference and non-reference CVDs use different API calls, so they are
                // partitioned and each partition is sent as one batch.
                IList<ManagementCvdInfo> cvdItems = workItems.Where(cvd => !cvd.Reference).ToList();
                IList<ManagementCvdInfo> refCvdItems = workItems.Where(cvd => cvd.Reference).ToList();
                ManagementServerFaultCode cvdFault = null;
                ManagementServerFaultCode refFault = null;
                if (cvdItems.Any())
                {
                    cvdFault = AssignCvdPolicy(cvdItems.Select(cvd => cvd.PvdId).ToArray(), policy.PolicyIdentifier, false);
                }
                if (refCvdItems.Any())
                {
                    refFault = AssignCvdPolicy(refCvdItems.Select(cvd => cvd.PvdId).ToArray(), policy.PolicyIdentifier, true);
                }
                // Results are updated from freshly read CVD state, not from whether the assign
                // calls threw. A CVD whose policy did change counts as a success even if its batch
                // faulted.
                UpdateResults(workItems.Select(cvd => cvd.PvdId), policy.PolicyIdentifier, cvdFault, refFault, results);

                BatchResult result = new BatchResult()
                {
                    results = new OperationResult[cvdIds.Length],
                };
                // Output slots follow cvdIds order and are looked up by IdValue, so each input id
                // gets exactly its own seeded or updated entry.
                for (int i = 0; i < cvdIds.Length; i++)
                {
                    result.results[i] = results[cvdIds[i].IdValue];
                }
                return result;
            }
        }

        /// <summary>
        /// Only the two auto-suspend modes are treated as blocking; every other container mode may
        /// receive a policy.
        /// </summary>
        private static bool IsAutoSuspended(int mode)
        {
            return mode == (int)ContainerMode.AutoSuspending ||
                   mode == (int)ContainerMode.AutoSuspended;
        }

        /// <summary>
        /// Returns null when the call succeeds and the server fault detail when it raises
        /// FaultException&lt;ManagementServerFaultCode&gt;. Other exception types propagate to
        /// DoWork's caller.
        /// </summary>
        private ManagementServerFaultCode AssignCvdPolicy(IList<PvdId> cvdIds,
            PolicyIdentifier policyId,
            bool referenceCvds)
        {
            ManagementServerFaultCode fault = null;
            try
            {
                if (!referenceCvds)
                {
                    api.AssignPolicy(cvdIds, policyId);
                }
                else
                {
                    api.AssignPolicyToReference(cvdIds, policyId);
                }
            }
            catch (FaultException<ManagementServerFaultCode> ex)
            {
                logger.TraceFormat("Failed to apply cvd policy: {0}", ex.Detail.MinorCodeString);
                fault = ex.Detail;
            }
            return fault;
        }

        /// <summary>
        /// Only CVDs returned by the re-query are touched. A CVD carrying the requested policy
        /// becomes a success with no fault. Any other CVD fails, with the fault from the batch that
        /// matches its Reference flag, or a generic "failed to apply" message when that batch
        /// reported no fault. For example, a reference-batch fault with minor code "X" gives the
        /// message "X.".
        /// </summary>
        private void UpdateResults(IEnumerable<PvdId> pvdIds,
            PolicyIdentifier policyId,
            ManagementServerFaultCode cvdFault,
            ManagementServerFaultCode referenceFault,
            Dictionary<long, OperationResult> results)
        {
            // The PvdIds are wrapped back into Id objects because the CVD lookup helper filters by
            // Id.
            IEnumerable<ManagementCvdInfo> cvds = CvdBatchOperationUtil.GetCvdsFromId(pvdIds.Select(pvd => new Id()
            {
                IdValue = pvd.Id
            }).ToList(), api, 500);

            foreach (ManagementCvdInfo cvd in cvds)
            {
                if (null == cvd)
                {
                    continue;
                }
                if ((null == cvd.PolicyIdentifier) ||
                    (null == cvd.PolicyIdentifier.Version) ||
                    cvd.PolicyIdentifier.ID != policyId.ID ||
                    cvd.PolicyIdentifier.Version.Major != policyId.Version.Major ||
                    cvd.PolicyIdentifier.Version.Minor != policyId.Version.Minor)
                {
                    ManagementServerFaultCode fault = cvd.Reference ? referenceFault : cvdFault;
                    results[cvd.PvdId.Id].Success = false;
                    results[cvd.PvdId.Id].Fault = (null == fault)
                        ? new MethodFault(string.Format(Strings.FailedApplyCvdPolicy, cvd.PvdId.Id))
                        : new MethodFault(string.Format("{0}.", fault.MinorCodeString));
                    continue;
                }
                results[cvd.PvdId.Id].Success = true;
                results[cvd.PvdId.Id].Fault = null;
            }
        }

        /// <summary>
        /// Rejects a null policy, a null id or version, or any negative part; zero values pass. It
        /// then queries policies equal to the given image id and returns the first match, or throws
        /// when the first page is empty.
        /// </summary>
        private PolicyInfo ValidatePolicy(ImageId policyId)
        {
            if (policyId == null ||
                policyId.Id == null ||
                policyId.Version == null ||
                policyId.Id.IdValue < 0 ||
                policyId.Version.Major < 0 ||
                policyId.Version.Minor < 0)
            {
                throw new ArgumentException(Strings.PolicyImageCannotNull, "policyId");
            }

            QueryFilter filter = new QueryFilterEquals()
            {
                Field = FilterField.POLICY_IMAGEID,
                Value = policyId
            };

            FilterExpression filterExpression = TypesConverter.ToFilterExpression(filter);
            PageProperties pageProp = new PageProperties()
            {
                Filter = filterExpression,
                SortDescription = null,
                PageSize = 500,
                PageIndex = 1,
                Projections = null
            };
            QueryPage<PolicyInfo> policies = api.NextPolicies(pageProp);
            if (policies.Elements.Any())
            {
                // Only the first element of the first page is used; any further matches are
                // ignored.
                return policies.Elements[0];
            }
            throw new ArgumentException(string.Format(Strings.PolicyNotExist, CommonUtil.ImageIdStr(policyId)));
        }
    }
}
