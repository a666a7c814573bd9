/*
 * Runs batch migrations of devices to a base layer plus optional app layers, and applies
 * migrations that were staged as download-only. DoMigration validates its arguments, parses them
 * into the three instance fields, builds a per-id result dictionary, asks the admin API to check
 * compatibility, and submits only the pairs that passed; the returned task then updates those
 * results. ApplyDownloadOnlyMigration looks up the existing assignments for the given ids and asks
 * the API to apply them. Both return one result per input id, in input order, through
 * ToOperationResultArray, which fills in a failure for any id the dictionary lacks.
 */
namespace Web.Management.MirageApi.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Faults;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Types;

    public partial class Migration
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Migration));

        /// <summary>
        /// Set by ParseMigrationParameters and read later in the same DoMigration call, so each
        /// call on an instance overwrites whatever a previous call left here.
        /// </summary>
        private IList<CvdIdDomainInfoPair> migrationPairs;
        private ImageIdentifier baseLayerIndentifier;
        private IList<ImageIdentifier> appLayerIdentifiers;

        private readonly IAdminApi api;

        public Migration(IAdminApi adminApi)
        {
            api = adminApi;
        }

        /// <summary>
        /// Malformed input surfaces as ArgumentException from MigrationValidator before any API
        /// call; per-device problems reported by the API's validation become failed entries in the
        /// returned results instead.
        /// </summary>
        public BatchResult DoMigration(MigrationTarget[] migrationTargets, ImageId baseLayerId, ImageId[] appLayerIds, bool ignoreWarnings, bool downloadOnly)
        {
            MigrationValidator.Validate(migrationTargets, baseLayerId, appLayerIds);
            // Captured before parsing so that the returned array follows the caller's target
            // order, whatever happens to the dictionary afterwards.
            var migrationCvdIds = migrationTargets.Select(t => t.CvdId.IdValue).ToArray();
            // Fills the fields that the emptiness check and ValidateMigration read below, so it
            // has to come first.
            ParseMigrationParameters(migrationTargets, baseLayerId, appLayerIds);
            var cvdOperationResults = CheckMigrationTargets();
            // With no pairs left there is nothing to validate or submit; every id absent from the
            // dictionary is reported with a not-exist fault.
            if (!migrationPairs.Any())
            {
                return new BatchResult
                {
                    results = ToOperationResultArray(cvdOperationResults, migrationCvdIds, "cvd {0} not exist")
                };
            }

            // Only pairs the API reported as successful come back; for example, with ids 3 and 9
            // where 9 fails validation, only 3 is submitted and 9 keeps its validation fault.
            var validatedPairList = ValidateMigration(migrationPairs, baseLayerIndentifier, appLayerIdentifiers, ignoreWarnings, cvdOperationResults);
            if (validatedPairList.Any())
            {
                logger.TraceFormat("Before calling AdminApi.Migrate to migrate {0} devices (downloadOnly = {1})", validatedPairList.Count, downloadOnly);
                // The validated pairs go with an empty PvdId list and the parsed layers;
                // downloadOnly is passed through unchanged.
                TaskInfo taskInfo = api.Migrate(validatedPairList, new List<PvdId>(), baseLayerIndentifier, appLayerIdentifiers, downloadOnly);
                logger.TraceFormat("After calling AdminApi.Migrate to migrate {0} devices (downloadOnly = {1})", validatedPairList.Count, downloadOnly);

                var migratedCvdList = validatedPairList.Select(p => p.PvdId.Id).ToArray();
                // Updates the entries for the submitted ids from the task's assignments, using the
                // migration-failed message for failures.
                CvdBatchOperationUtil.UpdateResultAccordingTaskAssignments(taskInfo, migratedCvdList,
                    cvdOperationResults, api, logger, Strings.MigrationFailedErrors);
            }

            return new BatchResult
            {
                results = ToOperationResultArray(cvdOperationResults, migrationCvdIds, "cvd {0} not exist")
            };
        }

        /// <summary>
        /// Each input id gets an entry: assignments with a positive PvdId become successes, ids
        /// without one get the not-assigned fault, and if the API returns no tasks every entry is
        /// turned into a failure.
        /// </summary>
        public BatchResult ApplyDownloadOnlyMigration(Id[] cvdIds)
        {
            MigrationValidator.ValidateAssignedCvds(cvdIds);
            long[] migratedCvdList = cvdIds.Select(id => id.IdValue).ToArray();
            string errMsgFormat = Strings.CannotApplyMigrationNotAssigned;
            IList<AssignmentInfo> assignments = GetAssignments(cvdIds);
            IDictionary<long, OperationResult> operationResults = new Dictionary<long, OperationResult>();
            foreach (AssignmentInfo assign in assignments)
            {
                // Skips null or unusable assignments and keeps only the first assignment seen for
                // each PvdId.
                if (assign != null && assign.PvdId != null && assign.PvdId.Id > 0
                    && !operationResults.ContainsKey(assign.PvdId.Id))
                {
                    operationResults[assign.PvdId.Id] = new OperationResult
                    {
                        Success = true,
                        Result = assign.PvdId.Id
                    };
                }
            }

            // No assignments means nothing to apply, so every id falls through to the not-assigned
            // fault.
            if (!assignments.Any())
            {
                return new BatchResult
                {
                    results = ToOperationResultArray(operationResults, migratedCvdList, errMsgFormat)
                };
            }

            // All assignments are passed, including any whose PvdId failed the check above.
            var assignmentIds = assignments.Select(assign => assign.Id).ToList();

            IList<TaskInfo> taskInfoList = api.ApplyLayerDownloadAssignment(assignmentIds, false);
            logger.DebugFormat("ApplyLayerDownloadAssignment receives response from management server");

            // check the result
            if (taskInfoList == null || !taskInfoList.Any())
            {
                // A null or empty task list means nothing was applied. For ids [5,7] where only 5
                // was assigned, 5 was a success and now fails with the cannot-apply message, while
                // 7 keeps its not-assigned fault.
                OperationResult[] results = ToOperationResultArray(operationResults, migratedCvdList, errMsgFormat);

                foreach (OperationResult r in results)
                {
                    r.Success = false;
                    // Only entries that have no fault yet get the cannot-apply message; those are
                    // the successes built above.
                    if (r.Fault == null)
                    {
                        r.Fault = new MethodFault(string.Format(Strings.CannotApplyMigration, (long) r.Result));
                    }
                }

                return new BatchResult { results = results };
            }

            foreach (TaskInfo taskInfo in taskInfoList)
            {
                // Each returned task is passed the full set of ids that received an entry above.
                CvdBatchOperationUtil.UpdateResultAccordingTaskAssignments(taskInfo, operationResults.Keys.ToArray(),
                    operationResults, api, logger, Strings.MigrationFailedErrors);
            }

            return new BatchResult
            {
                results = ToOperationResultArray(operationResults, migratedCvdList, errMsgFormat)
            };
        }

        /// <summary>
        /// Converts the wire types into the API's identifiers; a null app layer array becomes an
        /// empty list, so later code never sees null there.
        /// </summary>
        private void ParseMigrationParameters(IEnumerable<MigrationTarget> migrationTargets, 
            ImageId baseLayerId, IEnumerable<ImageId> appLayerIds)
        {
            this.migrationPairs = migrationTargets.Select(TypesConverter.ParseMigrationTarget).ToList();
            this.baseLayerIndentifier = TypesConverter.ParseMigrationImageId(baseLayerId);
            this.appLayerIdentifiers = appLayerIds != null
                ? appLayerIds.Select(TypesConverter.ParseMigrationImageId).ToList()
                : new List<ImageIdentifier>();
        }

        /// <summary>
        /// Writes one entry per API validation result, then returns the subset of pairs whose entry
        /// is a success.
        /// </summary>
        private IList<CvdIdDomainInfoPair> ValidateMigration(IList<CvdIdDomainInfoPair> migrationPairList,
            ImageIdentifier baseLayerIdentifier, IList<ImageIdentifier> appLayerIdentifierList, bool ignoreWarnings, IDictionary<long, OperationResult> cvdOperationResults)
        {
            // The API takes a map from PvdId to domain details; ToDictionary throws if two pairs
            // share a key.
            var domainInfoDict = migrationPairList.ToDictionary(p => p.PvdId, p => p.DomainInfo);
            IList<AssignmentCompatibilityValidationResult> validateResults = null;
            try
            {
                logger.TraceFormat("Bafore calling AdminApi.ValidateMigration to validate {0} migrations", migrationPairList.Count);
                validateResults = api.ValidateMigration(domainInfoDict, baseLayerIdentifier, appLayerIdentifierList);
                logger.TraceFormat("After calling AdminApi.ValidateMigration to validate {0} migrations", migrationPairList.Count);
            }
            catch (Exception err)
            {
                logger.DebugFormat("Failed to call ValidateMigration, error: {0}", err.Message);
                // Rethrown with its original stack, so a failed validation call fails the whole
                // batch rather than individual entries.
                throw;
            }

            if (validateResults != null)
            {
                foreach (AssignmentCompatibilityValidationResult r in validateResults)
                {
                    // Overwrites any earlier entry for that element; ignoreWarnings is handed to
                    // the converter that decides success.
                    cvdOperationResults[r.ElementId] = TypesConverter.ParseValidateMigrationResult(r, ignoreWarnings);
                }
            }

            // A pair with no entry at all is dropped, as is one with a failed entry.
            var validatedPairList =
                migrationPairList.Where(
                    p => cvdOperationResults.ContainsKey(p.PvdId.Id) && cvdOperationResults[p.PvdId.Id].Success).ToList();
            return validatedPairList;
        }

        /// <summary>
        /// Output slot i always matches ids[i]. For example, ids [3,9] with only 3 in results gives
        /// [results[3], a failure whose message is errMsgFormat filled with 9]. Repeated ids share
        /// the same result object.
        /// </summary>
        private static OperationResult[] ToOperationResultArray(IDictionary<long, OperationResult> results, long[] ids, string errMsgFormat)
        {
            int len = ids.Length;
            OperationResult[] res = new OperationResult[len];
            for (int i = 0; i < len; ++i)
            {
                long id = ids[i];
                if (results.ContainsKey(id))
                {
                    res[i] = results[id];
                }
                else
                {
                    res[i] = new OperationResult
                    {
                        Success = false,
                        Result = id,
                        Fault = new MethodFault(string.Format(errMsgFormat, id)),
                    };
                }
            }
            return res;
        }
    }
}
