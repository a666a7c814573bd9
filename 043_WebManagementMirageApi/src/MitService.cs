/*
 * Implements IMitService by delegating each call to the static ApiLogic. Login returns the server
 * version and the batch limit. Each query operation first looks up its own declaration on
 * IMitService and hands it, with the QueryDefinition, to QueryValidator, so a bad query fails
 * before ApiLogic runs. Many action operations come in pairs that differ only in a final false or
 * true passed to ApiLogic, with true for the DownloadOnly variant. Exceptions thrown here reach
 * the client through SvcErrorHandler.
 */
using Ralsalia.Common.Logger;

using Web.Management.MirageApi.Core;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;

using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;

using Ralsalia.Common.Filter;

namespace Web.Management.MirageApi
{
    /// <summary>
    /// ErrorServiceBehavior installs SvcErrorHandler on each dispatcher. Required ASP.NET
    /// compatibility makes activation fail unless the host enables it, and it runs calls inside the
    /// ASP.NET pipeline that owns the sessions Global.asax ends.
    /// </summary>
    [LoginValidatingBehaviour]
    [ServiceBehavior(Namespace = "evteto.mirage.mit")]
    [ErrorServiceBehavior]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class MitService : IMitService
    {
        public ServerInformation Login(string username, string password)
        {
            // Login runs before the reply is built, so a failed login throws and no
            // ServerInformation is returned.
            ApiLogic.Login(username, password);
            // The version comes from the assembly of the runtime type, which is this service's
            // assembly unless a subclass is hosted.
            var assemblyVersion = GetType().Assembly.GetName().Version;
            // Exposes ApiLogic.BatchOperationLimit to the client in the login reply.
            return new ServerInformation
                       {
                           Version = new ServerVersion(assemblyVersion), BatchOperationMaximum = ApiLogic.BatchOperationLimit
                       };
        }

        public void Logout()
        {
            ApiLogic.Logout();
        }

        public QueryResult Volume_Query(QueryDefinition query)
        {
            // Reflection finds the IMitService method with exactly this method's name. Renaming
            // one without the other yields null, and an overloaded name in the interface would
            // throw AmbiguousMatchException.
            var operation = typeof(IMitService).GetMethod(MethodInfo.GetCurrentMethod().Name);
            // Validation comes before ApiLogic, so an invalid query never reaches the query logic.
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.Volume_Query(query);
        }

        public QueryResult PendingDevice_Query(QueryDefinition query)
        {
            var operation = typeof(IMitService).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.PendingDevice_Query(query);
        }

        public CvdDetails Cvd_Get(Id id)
        {
            // There is no QueryValidator step here; the Id goes straight to ApiLogic.
            return ApiLogic.Cvd_Get(id);
        }

        public QueryResult Cvd_Query(QueryDefinition query)
        {
            var operation = typeof(IMitService).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.Cvd_Query(query);
        }

        public QueryResult Policy_Query(QueryDefinition query)
        {
            var operation = typeof(IMitService).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.Policy_Query(query);
        }

        public QueryResult BaseLayer_Query(QueryDefinition query)
        {
            var operation = typeof(IMitService).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.BaseLayer_Query(query);
        }

        public QueryResult AppLayer_Query(QueryDefinition query)
        {
            var operation = typeof(IMitService).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.AppLayer_Query(query);
        }

        public BatchResult PendingDevice_CreateNewCvd(Id[] deviceIds, Types.ImageId policyId, Id volumeId)
        {
            // Null and empty arrays are both rejected; for example, new Id[0] throws. The
            // ArgumentException is not a MethodFault fault, so SvcErrorHandler logs it and
            // converts it through TypesConverter.
            if (deviceIds == null || deviceIds.Length == 0)
            {
                throw new ArgumentException(Strings.InvalidDeviceIds, "deviceIds");
            }

            return ApiLogic.PendingDevice_CreateNewCvd(deviceIds, policyId, volumeId);
        }

        public BatchResult OsMigration_Begin(MigrationTarget[] migrationTargets, Types.ImageId baseLayerId, Types.ImageId[] appLayerIds, bool ignoreWarnings)
        {
            // Passes false here and true in OsMigration_BeginDownloadOnly; the two calls are
            // otherwise the same.
            return ApiLogic.OsMigrate(migrationTargets, baseLayerId, appLayerIds, ignoreWarnings, false);
        }

        public BatchResult OsMigration_BeginDownloadOnly(MigrationTarget[] migrationTargets, Types.ImageId baseLayerId, Types.ImageId[] appLayerIds, bool ignoreWarnings)
        {
            return ApiLogic.OsMigrate(migrationTargets, baseLayerId, appLayerIds, ignoreWarnings, true);
        }

        /// <summary>
        /// Takes CVD ids rather than migration targets, and has no ignoreWarnings or DownloadOnly
        /// flag.
        /// </summary>
        public BatchResult OsMigration_ApplyDownloadOnlyMigration(Id[] cvdIds)
        {
            return ApiLogic.OsMigration_ApplyDownloadOnlyMigration(cvdIds);
        }

        /// <summary>
        /// Marked obsolete but still validated and served; only callers compiled against this class
        /// get a warning.
        /// </summary>
        [Obsolete]
        public QueryResult OsMigration_QueryDownloadOnlyInProgress(QueryDefinition query)
        {
            // Uses the same reflection lookup as the other queries; the extra parentheses around
            // typeof change nothing.
            var operation = (typeof(IMitService)).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.OsMigration_QueryDownloadOnlyInProgress(query);
        }

        [Obsolete]
        public QueryResult OsMigration_QueryDownloadOnlyCompleted(QueryDefinition query)
        {
            var operation = (typeof(IMitService)).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.OsMigration_QueryDownloadOnlyCompleted(query);
        }

        public QueryResult OsMigrationCvd_QueryDownloadOnly(QueryDefinition query)
        {
            var operation = (typeof(IMitService)).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.OsMigrationCvd_QueryDownloadOnly(query);
        }

        public QueryResult Assignment_Query(QueryDefinition query)
        {
            var operation = (typeof(IMitService)).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(query, operation);
            return ApiLogic.Assignment_Query(query);
        }

        public BatchResult Assignment_ApplyDownloadOnly(Id[] assignmentIds, bool onlyCompleted)
        {
            // onlyCompleted passes straight through to ApiLogic unchanged.
            return ApiLogic.Assignment_ApplyDownloadOnly(assignmentIds, onlyCompleted);
        }

        public BatchResult Cvd_ApplyPolicy(Id[] cvdIds, Types.ImageId policyId)
        {
            return ApiLogic.Cvd_ApplyPolicy(cvdIds, policyId);
        }

        public BatchResult Cvd_AssignBaseLayer(Id[] cvdIds, Types.ImageId baseLayerImageId, bool ignoreWarnings)
        {
            // Shares ApiLogic.Cvd_AssignBaseLayer with the DownloadOnly variant below, which
            // passes true instead of false.
            return ApiLogic.Cvd_AssignBaseLayer(cvdIds, baseLayerImageId, ignoreWarnings, false);
        }

        public BatchResult Cvd_AssignBaseLayerDownloadOnly(Id[] cvdIds, Types.ImageId baseLayerImageId, bool ignoreWarnings)
        {
            return ApiLogic.Cvd_AssignBaseLayer(cvdIds, baseLayerImageId, ignoreWarnings, true);
        }

        public BatchResult Cvd_UpdateAppLayer(Id[] cvdIds, Types.ImageId[] addAppLayerImageIds, Types.ImageId[] removeAppLayerImageIds, bool ignoreWarnings)
        {
            // The add and remove lists pass through unchanged; the trailing false separates this
            // from Cvd_UpdateAppLayerDownloadOnly.
            return ApiLogic.Cvd_UpdateAppLayer(cvdIds, addAppLayerImageIds, removeAppLayerImageIds, ignoreWarnings, false);
        }

        public BatchResult Cvd_UpdateAppLayerDownloadOnly(Id[] cvdIds, Types.ImageId[] addAppLayerImageIds, Types.ImageId[] removeAppLayerImageIds, bool ignoreWarnings)
        {
            return ApiLogic.Cvd_UpdateAppLayer(cvdIds, addAppLayerImageIds, removeAppLayerImageIds, ignoreWarnings, true);
        }

        public QueryResult Collection_Query(QueryDefinition queryDefinition)
        {
            var operation = (typeof(IMitService)).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(queryDefinition, operation);
            return ApiLogic.Collection_Query(queryDefinition);
        }

        public QueryResult CollectionCvd_Query(Id collectionId, QueryDefinition queryDefinition)
        {
            // Only the query definition is validated; collectionId goes to ApiLogic unchecked.
            var operation = (typeof(IMitService)).GetMethod(MethodInfo.GetCurrentMethod().Name);
            QueryValidator.ValidateQuery(queryDefinition, operation);
            return ApiLogic.CollectionCvd_Query(collectionId, queryDefinition);
        }

        public BatchResult Cvd_Archive(Id[] cvdIds)
        {
            return ApiLogic.Cvd_Archive(cvdIds);
        }

        public BatchResult Cvd_Delete(Id[] cvdIds)
        {
            return ApiLogic.Cvd_Delete(cvdIds);
        }

        public BatchResult PendingDevice_Provision(Id[] pendingDevices, Types.ImageId policyImageId, Types.ImageId baseLayerImageId, Types.ImageId[] appLayerImageIds, MachineIdentityInfo identityInfo, Id volumeId, bool ignoreWarnings)
        {
            // Id-based provisioning passes identityInfo, while the ProvisionTarget operations
            // below call a different ApiLogic.PendingDevice_Provision overload without it.
            return ApiLogic.PendingDevice_Provision(pendingDevices, policyImageId, baseLayerImageId, appLayerImageIds, identityInfo, volumeId, ignoreWarnings, false);
        }

        public BatchResult PendingDevice_ProvisionDownloadOnly(Id[] pendingDevices, Types.ImageId policyImageId, Types.ImageId baseLayerImageId, Types.ImageId[] appLayerImageIds, MachineIdentityInfo identityInfo, Id volumeId, bool ignoreWarnings)
        {
            return ApiLogic.PendingDevice_Provision(pendingDevices, policyImageId, baseLayerImageId, appLayerImageIds, identityInfo, volumeId, ignoreWarnings, true);
        }

        public BatchResult PendingDevice_ProvisionWithProvisionTarget(ProvisionTarget[] pendingDevices, Types.ImageId policyImageId, Types.ImageId baseLayerImageId, Types.ImageId[] appLayerImageIds, Id volumeId, bool ignoreWarnings)
        {
            return ApiLogic.PendingDevice_Provision(pendingDevices, policyImageId, baseLayerImageId, appLayerImageIds, volumeId, ignoreWarnings, false);
        }

        public BatchResult PendingDevice_ProvisionWithProvisionTargetDownloadOnly(ProvisionTarget[] pendingDevices, Types.ImageId policyImageId, Types.ImageId baseLayerImageId, Types.ImageId[] appLayerImageIds, Id volumeId, bool ignoreWarnings)
        {
            return ApiLogic.PendingDevice_Provision(pendingDevices, policyImageId, baseLayerImageId, appLayerImageIds, volumeId, ignoreWarnings, true);
        }

        public BatchResult Cvd_Sync(Id[] cvdIds)
        {
            return ApiLogic.Cvd_Sync(cvdIds);
        }

        public BatchResult Cvd_EnforceAllLayers(Id[] cvdIds, bool cleanUserData, bool ignoreWarnings)
        {
            // cleanUserData and ignoreWarnings pass through, and unlike the paired operations
            // there is no DownloadOnly flag.
            return ApiLogic.Cvd_EnforceAllLayers(cvdIds, cleanUserData, ignoreWarnings);
        }

        public BatchResult Cvd_AllowNetworkOperations(Id[] cvdIds, bool allow)
        {
            return ApiLogic.Cvd_AllowNetworkOperations(cvdIds, allow);
        }

        public BatchResult Cvd_Restart(Id[] cvdIds)
        {
            return ApiLogic.Cvd_Restart(cvdIds);
        }
    }
}
