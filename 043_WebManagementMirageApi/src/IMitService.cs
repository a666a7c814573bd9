using System;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Core;
using Web.Management.MirageApi.Types;
using ImageIdentifier = Ralsalia.Common.SerializedObjects.ImageIdentifier;
using DocAttributes;

namespace Web.Management.MirageApi
{
    [ServiceContract(Namespace = "evteto.mirage.mit")]
    public interface IMitService
    {
        /**
         * Authenticates the user identified by the given username and password to the server, and returns
         * information about the server identity and version.
         * <p>
         * This method must be the first one called by any client.
         *
         * @param username The username of the user trying to connect to the server in the form of
         * Domain\\User or User@Domain.
         * @param password The password of the user trying to connect to the server.
         *
         * @return Returns server identity and version.
         *
         * @throws InvalidRequest if the request was malformed.
         * @throws InvalidLogin If the user doesn't have the required permissions to access the management
         * API.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         * */
        [OperationContract]
        [FaultContract(typeof(InvalidLogin))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(RuntimeFault))]
        ServerInformation Login(string username, string password);

        /**
         * Logs out the current user from the API.
         *
         * @throws InvalidRequest If the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        void Logout();

        /**
         * Performs a query on the set of volumes available.
         *
         * @param queryDefinition The definition of the query include filter, sort order and query range.
         *
         * @returns The results of the query.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [AllowedFilterField(FilterField.VOLUME_ID,
                            FilterField.VOLUME_NAME,
                            FilterField.VOLUME_PATH)]
        [CallingAdminApiMethod("NextVolumes")]
        QueryResult Volume_Query(QueryDefinition queryDefinition);

        /**
         * Performs a query on all known PendingDevices in the system.
         *
         * @param queryDefinition	The query definition.
         *
         * @returns The results of the query.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         **/
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [AllowedFilterField(FilterField.DEVICE_ID,
                            FilterField.DEVICE_NAME,
                            FilterField.DEVICE_USER_NAME,
                            FilterField.DEVICE_MODEL_NAME,
                            FilterField.DEVICE_VENDOR_NAME,
                            FilterField.DEVICE_OS_VERSION,
                            FilterField.DEVICE_CONNECTION_STATE,
                            FilterField.DEVICE_OS)]
        [CallingAdminApiMethod("NextContainers")]
        QueryResult PendingDevice_Query(QueryDefinition queryDefinition);

        /**
         * Returns an detailed information on a specific cvd.
         *
         * @param id The id of the cvd in question.
         *
         * @returns The details of the cvd.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("NextCvdAppLayers")]
        [CallingAdminApiMethod("NextEvents")]
        CvdDetails Cvd_Get(Id id);

        /**
         * Performs a query on all known CVDs in the system.
         *
         * @param queryDefinition	The query definition.
         *
         * @returns The results of the query.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [AllowedFilterField(FilterField.CVD_ID,
                            FilterField.CVD_DEVICE_ID,
                            FilterField.CVD_POLICY_ID,
                            FilterField.CVD_DEVICE_CONNECTION_STATE,
                            FilterField.CVD_DEVICE_CLIENT_STATUS,
                            FilterField.CVD_NAME,
                            FilterField.CVD_POLICY_IMAGEID,
                            FilterField.CVD_POLICY_NAME,
                            FilterField.CVD_USER_NAME,
                            FilterField.CVD_PROGRESS,
                            FilterField.CVD_MACHINE_VERSION,
                            FilterField.CVD_CLIENT_STATE,
                            FilterField.CVD_DEVICE_OS)]
        [CallingAdminApiMethod("NextCvdAppLayers")]
        [CallingAdminApiMethod("NextEvents")]
        QueryResult Cvd_Query(QueryDefinition queryDefinition);

        /**
         * Puts the given set of CVDs in archived state.
         *
         * @param	cvdIds	The ids of the CVDs to archive.
         *
         * @returns The batch results of the archive job.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.3.0")]
        [CallingAdminApiMethod("ArchiveCvd")]
        [CallingAdminApiMethod("ArchiveReferenceCvd")]
        [CallingAdminApiMethod("NextAllPvds")]
        [CallingAdminApiMethod("NextTasks")]
        BatchResult Cvd_Archive(Id[] cvdIds);

        /**
         * Removes the given set of cvds from the system.
         *
         * @param	cvdIds	The ids of the CVDs to delete.
         *
         * @returns The batch results of the delete job.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.3.0")]
        [CallingAdminApiMethod("RemovePvds")]
        [CallingAdminApiMethod("NextPvds")]
        BatchResult Cvd_Delete(Id[] cvdIds);

        /**
         * Requests that the given set of cvds synchronizes with their containers.
         *
         * @param cvdIds The cvds to sync.
         *
         * @returns The batch results of the sync process.
         *
         * @throws NotAuthenticatedFault if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.3.0")]
        [CallingAdminApiMethod("NextContainers")]
        [CallingAdminApiMethod("WakeUpContainer")]
        BatchResult Cvd_Sync(Id[] cvdIds);

        /**
         * Performs a query on all known Policies in the system.
         *
         * @param	queryDefinition	The query definition.
         *
         * @returns Query information of Policies.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [AllowedFilterField(FilterField.POLICY_ID,
                            FilterField.POLICY_NAME,
                            FilterField.POLICY_IMAGEID)]
        [CallingAdminApiMethod("NextPolicies")]
        QueryResult Policy_Query(QueryDefinition queryDefinition);

        /**
         * Performs a query on all Base Image Layers available for the user.
         *
         * @param	queryDefinition	The query definition.
         *
         * @returns query information of Base Image Layers.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [AllowedFilterField(FilterField.BASE_IMAGE_LAYER_ID,
                            FilterField.BASE_IMAGE_LAYER_IMAGEID,
                            FilterField.BASE_IMAGE_LAYER_NAME)]
        [CallingAdminApiMethod("NextBIs")]
        QueryResult BaseLayer_Query(QueryDefinition queryDefinition);

        /**
         * Performs a query on all Application Layers available for the user.
         *
         * @param	queryDefinition	The query definition
         *
         * @returns Information on the App Layers.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [AllowedFilterField(FilterField.BASE_IMAGE_LAYER_ID,
                            FilterField.BASE_IMAGE_LAYER_IMAGEID,
                            FilterField.BASE_IMAGE_LAYER_NAME)]
        [CallingAdminApiMethod("NextBIs")]
        QueryResult AppLayer_Query(QueryDefinition queryDefinition);
        
        /**
         * Provision the new devices with a new cvd.
         *
         * @param deviceIds The ids of the pending devices.
         * @param policyId The id of the policy to provision the cvds to. If not specified, a cvd will be
         * created without a policy.
         * @param volumeId The id of the cvd from which the needed base image layer will be taken.
         *
         * @returns A batch result containing the ids of the new cvds created for the given pending
         * devices.
         *
         * @throws NotAuthenticatedFault if the caller isn't authenticated.
         * @throws AccessDenied if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("AssignContainerToNewCvd")]
        [CallingAdminApiMethod("NextContainers")]
        BatchResult PendingDevice_CreateNewCvd(Id[] deviceIds, ImageId policyId, Id volumeId);

        /**
         * Starts provisioning the given pending devices with the given arguments. Uploading is invoked
         * immediately.
         *
         * @param pendingDevices		The ids of the pending devices.
         * @param policyImageId			The image Id of the policy.
         * @param baseLayerImageId	    The image Id of the base image layer.
         * @param appLayerImageIds  	The image Ids of the app layers that should be applied while
         *                              uploading.
         * @param identityInfo The machine identity info.
         * @param volumeId			    The volume containing the ImageLayers.
         * @param ignoreWarnings	    whether to ignore warnings or not.
         *
         * @returns								Information about the request results.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         **/
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.3.0")]
        [CallingAdminApiMethod("BaseWithAppLayersProvisioning")]
        [CallingAdminApiMethod("ValidateBiWithAppLayersProvisioning")]
        [CallingAdminApiMethod("GetContainers")]
        [CallingAdminApiMethod("NextBIs")]
        [CallingAdminApiMethod("GetPolicyInfo")]
        [CallingAdminApiMethod("GetBaseImage", ParameterTypes =new[] { typeof(ImageIdentifier) })]
        [CallingAdminApiMethod("GetVolumes")]
        [CallingAdminApiMethod("NextContainers")]
        BatchResult PendingDevice_Provision(Id[] pendingDevices,
                                            ImageId policyImageId,
                                            ImageId baseLayerImageId,
                                            ImageId[] appLayerImageIds,
                                            MachineIdentityInfo identityInfo,
                                            Id volumeId,
                                            bool ignoreWarnings);

        /**
        * Starts provisioning the given pending devices with the given arguments in download only mode.
        *
        * @param pendingDevices		The ids of the pending devices.
        * @param policyImageId			The image Id of the policy.
        * @param baseLayerImageId	    The image Id of the base image layer.
        * @param appLayerImageIds  	The image Ids of the app layers that should be applied while
        *                              uploading.
        * @param identityInfo The machine identity info.
        * @param volumeId			    The volume containing the ImageLayers.
        * @param ignoreWarnings	    whether to ignore warnings or not.
        *
        * @returns								Information about the request results.
        *
        * @throws NotAuthenticatedFault		if the caller isn't authenticated.
        * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
        * @throws InvalidArgument if one of the parameters is invalid.
        * @throws InvalidRequest if the request was malformed.
        * @throws ManagementFault on some unspecified internal fault.
        * @throws RuntimeFault on some unspecified API server runtime fault.
        **/
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.8.0")]
        [CallingAdminApiMethod("BaseWithAppLayersProvisioning")]
        [CallingAdminApiMethod("ValidateBiWithAppLayersProvisioning")]
        [CallingAdminApiMethod("GetContainers")]
        [CallingAdminApiMethod("NextBIs")]
        [CallingAdminApiMethod("GetPolicyInfo")]
        [CallingAdminApiMethod("GetBaseImage", ParameterTypes = new[] { typeof(ImageIdentifier) })]
        [CallingAdminApiMethod("GetVolumes")]
        [CallingAdminApiMethod("NextContainers")]
        BatchResult PendingDevice_ProvisionDownloadOnly(Id[] pendingDevices,
                                            ImageId policyImageId,
                                            ImageId baseLayerImageId,
                                            ImageId[] appLayerImageIds,
                                            MachineIdentityInfo identityInfo,
                                            Id volumeId,
                                            bool ignoreWarnings);

        /**
         * Starts provisioning the given pending devices with the given arguments. Uploading is invoked
         * immediately. The provision target is given in the pending devices argument.
         *
         * @param pendingDevices		Identifications of the pending devices raw with provision target
         * for each one.
         * device previously it should have been to one to one mapping of the pending devices and their
         * identification information.
         * @param policyImageId			The image Id of the policy.
         * @param baseLayerImageId	    The image Id of the base image layer.
         * @param appLayerImageIds  	The image Ids of the app layers that should be applied while
         *                              uploading.
         * @param volumeId			    The volume containing the ImageLayers.
         * @param ignoreWarnings	    whether to ignore warnings or not.
         *
         * @returns								Information about the request results.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         **/
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.6.0")]
        [CallingAdminApiMethod("BaseWithAppLayersAndDomainInfoProvisioning")]
        [CallingAdminApiMethod("ValidateBiWithAppLayersAndDomainInfoProvisioning")]
        [CallingAdminApiMethod("GetContainers")]
        [CallingAdminApiMethod("NextBIs")]
        [CallingAdminApiMethod("GetPolicyInfo")]
        [CallingAdminApiMethod("GetBaseImage", ParameterTypes = new[] { typeof(ImageIdentifier) })]
        [CallingAdminApiMethod("GetVolumes")]
        [CallingAdminApiMethod("NextContainers")]
        BatchResult PendingDevice_ProvisionWithProvisionTarget(ProvisionTarget[] pendingDevices,
                                            ImageId policyImageId,
                                            ImageId baseLayerImageId,
                                            ImageId[] appLayerImageIds,
                                            Id volumeId,
                                            bool ignoreWarnings);

        /**
         * Starts provisioning the given pending devices with the given arguments in download only mode.
         * The provision target is given in the pending devices argument.
         *
         * @param pendingDevices		Identifications of the pending devices raw with provision target
         * for each one.
         * device previously it should have been to one to one mapping of the pending devices and their
         * identification information.
         * @param policyImageId			The image Id of the policy.
         * @param baseLayerImageId	    The image Id of the base image layer.
         * @param appLayerImageIds  	The image Ids of the app layers that should be applied while
         *                              uploading.
         * @param volumeId			    The volume containing the ImageLayers.
         * @param ignoreWarnings	    whether to ignore warnings or not.
         *
         * @returns								Information about the request results.
         *
         * @throws NotAuthenticatedFault		if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         **/
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.8")]
        [CallingAdminApiMethod("BaseWithAppLayersAndDomainInfoProvisioning")]
        [CallingAdminApiMethod("ValidateBiWithAppLayersAndDomainInfoProvisioning")]
        [CallingAdminApiMethod("GetContainers")]
        [CallingAdminApiMethod("NextBIs")]
        [CallingAdminApiMethod("GetPolicyInfo")]
        [CallingAdminApiMethod("GetBaseImage", ParameterTypes = new[] { typeof(ImageIdentifier) })]
        [CallingAdminApiMethod("GetVolumes")]
        [CallingAdminApiMethod("NextContainers")]
        BatchResult PendingDevice_ProvisionWithProvisionTargetDownloadOnly(ProvisionTarget[] pendingDevices,
                                                           ImageId policyImageId,
                                                           ImageId baseLayerImageId,
                                                           ImageId[] appLayerImageIds,
                                                           Id volumeId,
                                                           bool ignoreWarnings);

        /**
         * Tries to migrate the os of the given set of devices. (migrate to a CVD with a different BI)
         *
         * @param migrationTargets	The migration targets to migrate.
         * @param ignoreWarnings	true to ignore warnings from validation.
         *
         * @returns Results of batch operation.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("NextAssignments")]
        [CallingAdminApiMethod("NextPvds")]
        [CallingAdminApiMethod("ValidateMigration")]
        [CallingAdminApiMethod("Migrate")]
        BatchResult OsMigration_Begin(MigrationTarget[] migrationTargets,
                                      ImageId baseLayerId,
                                      ImageId[] appLayerIds,
                                      bool ignoreWarnings);

        /**
        * Tries to migrate the os of the given set of devices. (migrate to a CVD with a different BI) in
        * download only mode
        *
        * @param migrationTargets	The migration targets to migrate.
        * @param ignoreWarnings	true to ignore warnings from validation.
        *
        * @returns Results of batch operation.
        *
        * @throws NotAuthenticatedFault	if the caller isn't authenticated.
        * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
        * @throws InvalidArgument if one of the parameters is invalid.
        * @throws InvalidRequest if the request was malformed.
        * @throws ManagementFault on some unspecified internal fault.
        * @throws RuntimeFault on some unspecified API server runtime fault.
        */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("NextAssignments")]
        [CallingAdminApiMethod("NextPvds")]
        [CallingAdminApiMethod("ValidateMigration")]
        [CallingAdminApiMethod("Migrate")]
        BatchResult OsMigration_BeginDownloadOnly(MigrationTarget[] migrationTargets,
                                      ImageId baseLayerId,
                                      ImageId[] appLayerIds,
                                      bool ignoreWarnings);

        /**
         * a query operation to get cvds that are currently being migrated, while the migration travels
         * its progress stages. <br>
         * OsMigration_Begin will produce a batch result. Collect all success results, and use the new CVD
         * ids as the QueryDefinition Filter arguments. Use the WaitForResult call to know when migrations
         * are done. Arrange the query definition ResultRange to paginate the results.
         *
         * @param queryDefinition	The query definition to query among the collection of the cvds<br>
         * Possible filters are: {}
         *
         * @return	Query infromation about the CVDs being migrated
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         * @throws NotSupportedFault	if client doesn't support the download only feature
         *
         * @see OsMigrationCvd_QueryDownloadOnly
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(NotSupportedFault))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("NextPvds")]
        [AllowedFilterField]
        [Obsolete(@"See Web.Management.MirageApi.IMitService.OsMigrationCvd_QueryDownloadOnly")]
        QueryResult OsMigration_QueryDownloadOnlyInProgress(QueryDefinition queryDefinition);

        /**
         * a query operation to get cvds that are currently respect to download only migration having all
         * their download not completed yet. <br>
         * OsMigration_BeginDownloadOnly will produce a batch result. Collect all success results, and use
         * the new CVD ids as the QueryDefinition Filter arguments. Use the WaitForResult call to know
         * when migrations are done. Arrange the query definition ResultRange to paginate the results.
         *
         * @param queryDefinition	The query definition to query among the collection of the cvds<br>
         * Possible filters are: {}
         *
         * @return	Query infromation about the CVDs being migrated
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         * @throws NotSupportedFault	if client doesn't support the download only feature
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(NotSupportedFault))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("NextPvds")]
        [AllowedFilterField]
        [Obsolete(@"See Web.Management.MirageApi.IMitService.OsMigrationCvd_QueryDownloadOnly")]
        QueryResult OsMigration_QueryDownloadOnlyCompleted(QueryDefinition queryDefinition);

        /**
         * Applies the layer download assignment to CVDs that are migrated to a different BI. If the
         * assignments are in state of waiting, they need to be applied by calling this method. If the
         * assignment is in state of in progress and the assignment priority is set to high, the download
         * of that layer will begin immediately
         *
         * @param cvdIds The ids of the cvds which assignments need to be applied
         *
         * @returns The result of the operation. Success iff all assignments are applied
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [CallingAdminApiMethod("ApplyLayerDownloadAssignment")]
        [CallingAdminApiMethod("NextAssignments")]
        BatchResult OsMigration_ApplyDownloadOnlyMigration(Id[] cvdIds);

        /**
         * gets a set of Policies and associates the given policy with CVDs
         *
         * @param cvdIds The ids of the cvds to associate with the given policy.
         * @param policyId	The policy id
         *
         * @return The result of the operation. Success iff all CVDs applied.
         *
         * @throws NotAuthenticatedFault	if the caller isn't authenticated.
         * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.3.0")]
        [CallingAdminApiMethod("AssignPolicy")]
        [CallingAdminApiMethod("NextPolicies")]
        [CallingAdminApiMethod("NextPvds")]
        BatchResult Cvd_ApplyPolicy(Id[] cvdIds, ImageId policyId);

        /**
         * Performs platform validaion for the given base image layer to the given device cvds.
         *
         * @param cvdIds The ids of the cvds.
         * @param baseLayerImageId The id of the base image layer.
         * @param ignoreWarnings true to ignore warnings from validation.
         *
         * @return the result of the batch.
         *
         * @throws InvalidArgument if one of the parameters is invalid.
         * @throws InvalidRequest if the request was malformed.
         * @throws ManagementFault on some unspecified internal fault.
		 * @throws NotAuthenticatedFault	if the caller isn't authenticated.
		 * @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
         * @throws RuntimeFault on some unspecified API server runtime fault.
         */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.5.0")]
        [CallingAdminApiMethod("AssignBi")]
        [CallingAdminApiMethod("GetBaseImage", ParameterTypes = new[] { typeof(ImageIdentifier) })]
        [CallingAdminApiMethod("NextAssignments")]
        [CallingAdminApiMethod("NextPvds")]
        [CallingAdminApiMethod("ValidateLayersAssignment")]
        BatchResult Cvd_AssignBaseLayer(Id[] cvdIds,
                                        ImageId baseLayerImageId,
                                        bool ignoreWarnings);

        /**
        * Performs platform validaion for the given base image layer to the given device cvds. Performs
        * this assignment in metadata download only mode
        * 
        * @note This method adapted to use the new enhanced API method format with fault contracts
        * 
        * @param cvdIds The ids of the cvds.
        * @param baseLayerImageId The id of the base image layer.
        * @param ignoreWarnings true to ignore warnings from validation.
        *
        * @return the result of the batch.
        *
        * @throws InvalidArgument if one of the parameters is invalid.
        * @throws InvalidRequest if the request was malformed.
        * @throws ManagementFault on some unspecified internal fault.
		* @throws NotAuthenticatedFault	if the caller isn't authenticated.
		* @throws AccessDenied	if the user doesn't have sufficient privileges to perform the operation.
        * @throws RuntimeFault on some unspecified API server runtime fault.
        */
        [OperationContract]
        [FaultContract(typeof(AccessDenied))]
        [FaultContract(typeof(InvalidArgument))]
        [FaultContract(typeof(InvalidRequest))]
        [FaultContract(typeof(ManagementFault))]
        [FaultContract(typeof(NotAuthenticated))]
        [FaultContract(typeof(RuntimeFault))]
        [Since("5.5.0")]
        [CallingAdminApiMethod("AssignBi")]
        [CallingAdminApiMethod("GetBaseImage", ParameterTypes = new[] { typeof(ImageIdentifier) })]
        [CallingAdminApiMethod("NextAssignments")]
        [CallingAdminApiMethod("NextPvds")]
        [CallingAdminApiMethod("ValidateLayersAssignment")]
        BatchResult Cvd_AssignBaseLayerDownloadOnly(Id[] cvdIds,
                                        ImageId baseLayerImageId,
                                        bool ignoreWarnings);

        /**
         * Associates the updated app layers to the given cvds, according to the given arguments.
         *
         * @note This method adapted to use the new enhanced API method format with fault contracts
         * 
         * @param cvdIds				The ids of the cvds to update.
         * @param addAppLayerImageIds	The image ids of the app layers to add.
         * @param removeAppLayerImageIds	The image ids of the app layers to remove (currently not suported, must be
         * null or empty)
         * @param ignoreWarnings		True to ignore the warnings caused by the app action, false otherwise.
         *
         * @returns	The batch result of the association.
         */
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
        [DocAttributes.Since("5.5.0")]
        [DocAttributes.CallingAdminApiMethod("UpdateAppLayers")]
        [DocAttributes.CallingAdminApiMethod("NextAssignments")]
        [DocAttributes.CallingAdminApiMethod("NextPvds")]
        [DocAttributes.CallingAdminApiMethod("NextBIs")]
        [DocAttributes.CallingAdminApiMethod("ValidateLayersAssignment")]
        Web.Management.MirageApi.Types.BatchResult Cvd_UpdateAppLayer(Web.Management.MirageApi.Types.Id[] cvdIds, Web.Management.MirageApi.Types.ImageId[] addAppLayerImageIds, Web.Management.MirageApi.Types.ImageId[] removeAppLayerImageIds, bool ignoreWarnings);

/**
 * Associates the updated app layers to the given cvds, according to the given arguments. Performs
 * this assignment in metadata download only mode
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * @note The removeAppLayerImageIds input argument is currently not suported, must be null or empty
 * 
 * @param cvdIds				The ids of the cvds to update.
 * @param addAppLayerImageIds	The image ids of the app layers to add.
 * @param removeAppLayerImageIds	The image ids of the app layers to remove
 * @param ignoreWarnings		True to ignore the warnings caused by the app action, false otherwise.
 *
 * @returns	The results (this should be used in further calls to get the task progress).
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.5.0")]
[DocAttributes.CallingAdminApiMethod("UpdateAppLayers")]
[DocAttributes.CallingAdminApiMethod("NextAssignments")]
[DocAttributes.CallingAdminApiMethod("NextPvds")]
[DocAttributes.CallingAdminApiMethod("ValidateLayersAssignment")]
[DocAttributes.CallingAdminApiMethod("NextBIs")]
Web.Management.MirageApi.Types.BatchResult Cvd_UpdateAppLayerDownloadOnly(Web.Management.MirageApi.Types.Id[] cvdIds, Web.Management.MirageApi.Types.ImageId[] addAppLayerImageIds, Web.Management.MirageApi.Types.ImageId[] removeAppLayerImageIds, bool ignoreWarnings);

/**
 * Performs a query on all the collections available.
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * 
 * @param	queryDefinition	The query definition.
 *
 * @returns The results of the query about Collections.
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.3.0")]
[DocAttributes.CallingAdminApiMethod("NextCollections")]
[Core.AllowedFilterField(Query.FilterField.COLLECTION_ID, Query.FilterField.COLLECTION_NAME, Query.FilterField.COLLECTION_DESCRIPTION)]
Web.Management.MirageApi.Types.QueryResult Collection_Query(Query.QueryDefinition queryDefinition);

/**
 * Performs a query on all the CVDs that belong to a specific collection.
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * 
 * @param collectionId 		The id of the collection to query on.
 * @param queryDefinition	The query definition.
 *
 * @returns The results of the query about Collections.
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.3.0")]
[DocAttributes.CallingAdminApiMethod("NextCollectionCvds")]
[DocAttributes.CallingAdminApiMethod("NextCvdAppLayers")]
[DocAttributes.CallingAdminApiMethod("NextCollections")]
[Core.AllowedFilterField(Query.FilterField.CVD_ID, Query.FilterField.CVD_DEVICE_ID, Query.FilterField.CVD_POLICY_ID, Query.FilterField.CVD_DEVICE_CONNECTION_STATE, Query.FilterField.CVD_DEVICE_CLIENT_STATUS, Query.FilterField.CVD_NAME, Query.FilterField.CVD_POLICY_IMAGEID, Query.FilterField.CVD_POLICY_NAME, Query.FilterField.CVD_USER_NAME, Query.FilterField.CVD_PROGRESS, Query.FilterField.CVD_MACHINE_VERSION, Query.FilterField.CVD_CLIENT_STATE, Query.FilterField.CVD_DEVICE_OS)]
Web.Management.MirageApi.Types.QueryResult CollectionCvd_Query(Web.Management.MirageApi.Types.Id collectionId, Query.QueryDefinition queryDefinition);

        /**
         * a query operation to get cvds that are currently being migrated, while the migration travels
         * its progress stages. <br>
         * OsMigration_Begin will produce a batch result. Collect all success results, and use the new CVD
         * ids as the QueryDefinition Filter arguments. Use the WaitForResult call to know when migrations
         * are done. Arrange the query definition ResultRange to paginate the results.
         *
         * @param queryDefinition	The query definition to query among the collection of the cvds<br>
         * Possible filters are: Filter on CvdId and Status
         * 
         * @note This method adapted to use the new enhanced API method format with fault contracts
         * 
         * @return	Query infromation about the CVDs being migrated
         */
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotSupportedFault))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
        [DocAttributes.Since("5.3.0")]
        [DocAttributes.CallingAdminApiMethod("NextCvdsMigrationDownloadOnlyStatuses")]
        [Core.AllowedFilterField(Query.FilterField.CVD_ID, Query.FilterField.DOWNLOAD_ONLY_MIGRATION_STATUS)]
        Web.Management.MirageApi.Types.QueryResult OsMigrationCvd_QueryDownloadOnly(Query.QueryDefinition queryDefinition);

        /**
         * Performs a query on all known assignments in the system.
         *
         * @param	queryDefinition	The query definition to query among the collection of the assignments
         * <br>Possible filters are: {@link FilterField#ASSIGNMENT_CVD_ID}, {@link FilterField#ASSIGNMENT_CVD_NAME},
         * {@link FilterField#ASSIGNMENT_LAYER_NAME}, {@link FilterField#ASSIGNMENT_STATUS},
         * {@link FilterField#ASSIGNMENT_TYPE}, {@link FilterField#ASSIGNMENT_USERNAME},
         * {@link FilterField#ASSIGNMENT_TASK_NAME}, {@link FilterField#ASSIGNMENT_ID}
         * 
         * @note This method adapted to use the new enhanced API method format with fault contracts
         *
         * @return	Query information of assignments.
         * 
         * @see NextAssignments
         * */
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
        [System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
        [DocAttributes.Since("5.5.0")]
        [DocAttributes.CallingAdminApiMethod("NextAssignments")]
        [Core.AllowedFilterField(Query.FilterField.ASSIGNMENT_CVD_ID, Query.FilterField.ASSIGNMENT_CVD_NAME, Query.FilterField.ASSIGNMENT_LAYER_NAME, Query.FilterField.ASSIGNMENT_STATUS, Query.FilterField.ASSIGNMENT_TYPE, Query.FilterField.ASSIGNMENT_USERNAME, Query.FilterField.ASSIGNMENT_TASK_NAME, Query.FilterField.ASSIGNMENT_ID)]
        Web.Management.MirageApi.Types.QueryResult Assignment_Query(Query.QueryDefinition queryDefinition);

/**
 * Applies the layer download assignment to the Cvds with the given assignment ids. If the
 * assignments are in state of waiting, they need to be applied by calling this method. If the
 * assignment is in state of in progress, the download of that layer will begin immediately according
 * to the given assignment definition
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * 
 * @param assignmentIds 	The ids of the assignments that need to be applied
 * @param onlyCompleted 	If false applies to all jobs otherwise applies only to jobs with existing
 * data
 *
 * @returns The result of the operation. Success iff all assignments are applied
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.5.0")]
[DocAttributes.CallingAdminApiMethod("ApplyLayerDownloadAssignment")]
[DocAttributes.CallingAdminApiMethod("NextAssignments")]
Web.Management.MirageApi.Types.BatchResult Assignment_ApplyDownloadOnly(Web.Management.MirageApi.Types.Id[] assignmentIds, bool onlyCompleted);

/**
 * Enforces all layers assignments.
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * 
 * @param cvdIds 		The ids of the cvds.
 * @param cleanUserData	If true, clean user data on layer reset .
 * @param ignoreWarnings	If true, ignore warnings from the validation.
 *
 * @returns The operation results.
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotSupportedFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.7.0")]
[DocAttributes.CallingAdminApiMethod("NextAssignments")]
[DocAttributes.CallingAdminApiMethod("NextPvds")]
[DocAttributes.CallingAdminApiMethod("EnforceAllLayers")]
[DocAttributes.CallingAdminApiMethod("ValidateBiEnforcement")]
Web.Management.MirageApi.Types.BatchResult Cvd_EnforceAllLayers(Web.Management.MirageApi.Types.Id[] cvdIds, bool cleanUserData, bool ignoreWarnings);

/**
 * Allows network operations for the given CVDs.
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * 
 * @param cvdIds The ids of the CVDs for which to allow/disallow network operations.
 * @param allow	If true, network operations will be allowed. Otherwise, network operations will be
 * disallowed.
 *
 * @returns The operation results.
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotSupportedFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.7.0")]
[DocAttributes.CallingAdminApiMethod("GetContainers")]
[DocAttributes.CallingAdminApiMethod("NextPvds")]
[DocAttributes.CallingAdminApiMethod("AllowNetworkOperations")]
[DocAttributes.CallingAdminApiMethod("GetContainerInfo")]
Web.Management.MirageApi.Types.BatchResult Cvd_AllowNetworkOperations(Web.Management.MirageApi.Types.Id[] cvdIds, bool allow);

/**
 * Restarts containers that are managed by the given CVDs.
 *
 * @note This method adapted to use the new enhanced API method format with fault contracts
 * 
 * @param cvdIds The ids of the cvds for which to restart the containers.
 *
 * @returns The operation results.
 */
[System.ServiceModel.OperationContract]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.AccessDenied))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidArgument))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.InvalidRequest))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.ManagementFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotAuthenticated))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.NotSupportedFault))]
[System.ServiceModel.FaultContract(typeof(Web.Management.MirageApi.Faults.RuntimeFault))]
[DocAttributes.Since("5.7.0")]
[DocAttributes.CallingAdminApiMethod("GetContainers")]
[DocAttributes.CallingAdminApiMethod("NextPvds")]
[DocAttributes.CallingAdminApiMethod("RestartContainers")]
Web.Management.MirageApi.Types.BatchResult Cvd_Restart(Web.Management.MirageApi.Types.Id[] cvdIds);
    }
}
