/*
 * Archives a batch of CVDs and reports a per-id result in the caller's order. Ids are first
 * checked and seeded as not-existing. The CVDs are fetched in chunks of 500, and each eligible CVD
 * is pre-marked as failed before the server calls. Reference and regular CVDs go through separate
 * archive calls, each guarded on its own. If neither call faults, every submitted CVD becomes a
 * success. If either faults, the submitted CVDs found in ArchiveCvd tasks are marked successful,
 * and the rest stay failed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Types;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.Linq;
using Web.Management.MirageApi.Core;

namespace Web.Management.MirageApi.Core
{
    public class CvdArchive
    {
        /// <summary>
        /// This is the chunk size for id filters and the page size for every query in this class.
        /// </summary>
        const int PageSize = 500;
        private readonly IAdminApi api;

        public CvdArchive(IAdminApi adminApi)
        {
            this.api = adminApi;
        }

        public BatchResult DoArchive(Id[] cvdIds)
        {
            var results = InitOperationResults(cvdIds);
            IEnumerable<ManagementCvdInfo> cvds = this.GetCvdsFromId(cvdIds);
            IList<PvdId> cvdIdsToArchive = new List<PvdId>();
            IList<PvdId> cvdIdsToArchiveAsReference = new List<PvdId>();
            IList<Id> maybeFailedCvds = new List<Id>();

            foreach (ManagementCvdInfo cvd in cvds)
            {
                if (null == cvd || null == cvd.PvdId)
                {
                    continue;
                }
                long uid = cvd.PvdId.Id;
                // CVDs the query returns for ids not in the request are ignored, so only requested
                // ids can change state.
                if (!results.ContainsKey(uid))
                {
                    continue;
                }
                if (null == cvd.ContainerId)
                {
                    results[uid].Fault = new MethodFault(string.Format(Strings.CvdAlreadyArchived, uid));
                    continue;
                }
                // A machine version equal to the default version stops the CVD from being
                // archived.
                if (Ralsalia.Common.SerializedObjects.ImageVersion.DefaultVersion.Equals(cvd.MachineVersion))
                {
                    results[uid].Fault = new MethodFault(string.Format(Strings.CeNotFinished, uid));
                    continue;
                }

                // This is a pessimistic default. It stays only if the archive outcome cannot be
                // confirmed for this CVD below.
                results[uid].Fault = new MethodFault(string.Format(Strings.FailedArchived, uid));
                if (cvd.Reference)
                {
                    cvdIdsToArchiveAsReference.Add(cvd.PvdId);
                }
                else
                {
                    cvdIdsToArchive.Add(cvd.PvdId);
                }
                // Both reference and regular candidates are tracked in one list for the success or
                // task check after the calls.
                maybeFailedCvds.Add(new Id() { IdValue = uid });
            }

            long cvdId;
            bool hasError = false;
            // Each archive call has its own try, so a fault in the regular batch does not stop the
            // reference batch from being sent.
            try
            {
                if (cvdIdsToArchive.Any())
                {
                    this.api.ArchiveCvd(cvdIdsToArchive);
                }
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                hasError = true;
            }
            try
            {
                if (cvdIdsToArchiveAsReference.Any())
                {
                    this.api.ArchiveReferenceCvd(cvdIdsToArchiveAsReference);
                }
            }
            catch (FaultException<ManagementServerFaultCode>)
            {
                hasError = true;
            }
            if (maybeFailedCvds.Any())
            {
                // hasError is shared by both batches. A fault in either one switches all submitted
                // CVDs to the task-based check.
                if (hasError)
                {
                    IEnumerable<TaskInfo> tasks = this.QueryArchiveTasks(maybeFailedCvds);
                    foreach (TaskInfo task in tasks)
                    {
                        cvdId = 0;
                        // cvdId is reset to 0 for each task. Only ids parsed from the task entity
                        // that are also in this request are marked successful.
                        if (this.ExtractCvdId(task.Entity, ref cvdId) && results.ContainsKey(cvdId))
                        {
                            results[cvdId].Success = true;
                            results[cvdId].Fault = null;
                        }
                    }
                }
                else
                {
                    foreach (Id id in maybeFailedCvds)
                    {
                        if (results.ContainsKey(id.IdValue))
                        {
                            results[id.IdValue].Success = true;
                            results[id.IdValue].Fault = null;
                        }
                    }
                }
            }

            BatchResult result = new BatchResult()
            {
                results = new OperationResult[cvdIds.Length]
            };
            for (int i = 0; i < cvdIds.Length; i++)
            {
                result.results[i] = results[cvdIds[i].IdValue];
            }
            return result;
        }

        /// <summary>
        /// Reads the number between the last '(' and the last ')'. "Device (123)" gives 123.
        /// "a(12)b(x" fails because the last ')' comes before the last '('. Text that is not a
        /// number, such as "(abc)", fails through TryParse, which also sets id to 0.
        /// </summary>
        private bool ExtractCvdId(string entry, ref long id)
        {
            if (null == entry)
            {
                return false;
            }
            int pos1 = entry.LastIndexOf('(');
            if (pos1 < 0)
            {
                return false;
            }
            int pos2 = entry.LastIndexOf(')');
            if (pos2 < 0)
            {
                return false;
            }
            if (pos2 < pos1)
            {
                return false;
            }
            string part = entry.Substring(pos1 + 1, pos2 - pos1 - 1);
            return long.TryParse(part, out id);
        }

        /// <summary>
        /// Uses the same chunking as BatchOperationUtil.GetEntitiesFromId, filtering on CVD_ID and
        /// reading only page 1 of each chunk. With no ids it still makes one query with an empty In
        /// list.
        /// </summary>
        private IEnumerable<ManagementCvdInfo> GetCvdsFromId(IEnumerable<Id> cvdIds)
        {
            var ret = new List<ManagementCvdInfo>();
            var idValues = cvdIds.Select(cvdId => (object)cvdId.IdValue).ToArray();
            do
            {
                var subset = idValues.Take<object>(CvdArchive.PageSize).ToArray();
                var filterIn = new FilterDescription(ElementProperties.CVD_ID, QueryFilterOperator.In, subset);

                var properties = new PageProperties()
                {
                    Filter = FilterExpressions.Single(filterIn),
                    PageSize = CvdArchive.PageSize,
                    PageIndex = 1,
                };

                var page = api.NextAllPvds(properties);
                ret.AddRange(page.Elements);

                idValues = idValues.Skip<object>(CvdArchive.PageSize).ToArray();
            } while (idValues.Length > 0);
            return ret;
        }

        /// <summary>
        /// Follows the same checks as BatchOperationUtil.InitOperationResults, but with
        /// CVD-specific messages and the parameter name "cvdIds" fixed.
        /// </summary>
        private static Dictionary<long, OperationResult> InitOperationResults(ICollection<Id> cvdIds)
        {
            var results = new Dictionary<long, OperationResult>();
            if (cvdIds == null || cvdIds.Count == 0)
            {
                throw new ArgumentException(Strings.NullEmptyIdNotAllowed, "cvdIds");
            }
            foreach (var cvdId in cvdIds)
            {
                if (cvdId == null)
                {
                    throw new ArgumentException(Strings.CvdIdMustHasIdValue, "cvdIds");
                }
                var idValue = cvdId.IdValue;
                if (idValue <= 0)
                {
                    throw new ArgumentException(string.Format(Strings.InvalidIdValue, idValue), "cvdIds");
                }
                if (results.ContainsKey(idValue))
                {
                    throw new ArgumentException(string.Format(Strings.DupCvdId, idValue), "cvdIds");
                }
                results[idValue] = new OperationResult()
                {
                    Fault = new MethodFault(string.Format(Strings.CvdNotExists, idValue)),
                    Result = idValue,
                    Success = false,
                };
            }
            return results;
        }

        /// <summary>
        /// For each chunk of up to 500 ids, it matches ArchiveCvd tasks whose entity text contains
        /// any of the ids wrapped as "(id)". It then reads every page of matches while
        /// NextPageAvailable is set.
        /// </summary>
        private IEnumerable<TaskInfo> QueryArchiveTasks(IEnumerable<Id> cvdIds)
        {
            var idValues = cvdIds.Select(cvdId => cvdId.IdValue).ToArray();
            var taskInfos = new List<TaskInfo>();
            // The task name is compared as its byte value.
            var filterArchive = new FilterDescription(ElementProperties.TASK_NAME, QueryFilterOperator.Eq, (byte)Ralsalia.Common.SerializedObjects.TaskName.ArchiveCvd);
            FilterExpression filterType = FilterExpressions.Single(filterArchive);
            do
            {
                var subset = idValues.Take<long>(CvdArchive.PageSize);
                // Wrapping each id in parentheses keeps "(12)" from matching an entity containing
                // "(123)". ToArray forces the lazy Take before idValues is reassigned at the end
                // of the chunk.
                var entities = subset.Select(id => string.Format("({0})", id)).ToArray();
                var filterCvdDevices = entities.Select(entry => new FilterDescription(ElementProperties.TASK_ENTITY, QueryFilterOperator.Contains, entry)).ToArray();
                FilterExpression filterId = FilterExpressions.Or(filterCvdDevices);

                // Paging restarts at 1 for every chunk. The post-increment sends the current index
                // and prepares the next.
                var pageIndex = 1;
                PageProperties pageProperties;
                QueryPage<TaskInfo> page;
                do
                {
                    pageProperties = new PageProperties()
                    {
                        Filter = FilterExpressions.And(filterType, filterId),
                        PageSize = PageSize,
                        PageIndex = pageIndex++,
                    };
                    page = api.NextTasks(pageProperties);
                    taskInfos.AddRange(page.Elements);
                } while (page.NextPageAvailable);
                idValues = idValues.Skip<long>(CvdArchive.PageSize).ToArray();
            } while (idValues.Length > 0);
            return taskInfos;
        }
    }
}
