/*
 * Implements the RVM public API operations against storage, using services read from
 * RvmEnvironment when the object is constructed. UpdateInstanceStatus validates the id and that
 * the instance exists, and drops updates for instances in a sticky state. It then turns an
 * incoming Needs_Download into the stored mode, writes the status, and checks that the instance is
 * not archived unless the new mode is UploadSucceed. GetRvmRestrictionForInstance returns revoked
 * defaults for unknown ids and revoked settings for obsolete instances. Otherwise it returns the
 * stored settings filled in with certificates, USB rules and instance flags. It records a last
 * sync on both of these latter paths.
 */
using System;

using NHibernate;
using NHibernate.Linq;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Environment = System.Environment;

namespace Management.RvmServer
{
    public class RvmPublicApiLogic : IRvmPublicApiLogic
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RvmPublicApiLogic));

        private readonly IStorage storage;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly ISimpleValidations validate;

        public RvmPublicApiLogic()
        {
            storage = RvmEnvironment.Storage;
            commonStorageOperations = RvmEnvironment.CommonStorageOperations;
            validate = RvmEnvironment.SimpleValidations;
        }

        #region IRvmPublicApi logic implementation

        public void UpdateInstanceStatus(Guid guidId, RvmInstanceStatus instanceStatus)
        {
            validate.ValidateGuidIsNotNull(guidId, ServerPublicApiEvents.RvmInstanceNotFound);
            validate.ValidateGuidNotEmpty(guidId, ServerPublicApiEvents.RvmInstanceNotFound);
            var instance = validate.ValidateInstanceExist(guidId, ServerPublicApiEvents.RvmInstanceNotFound);

            // Example: with stored mode Retired and incoming Completed, the method returns here
            // without writing anything.
            if (IsStickyStatus(guidId, instanceStatus, instance))
            {
                return;
            }

            // Changes the caller's instanceStatus object in place before it is written.
            IgnoreNeedsDownload(guidId, instanceStatus);

            storage.RunUpdate((s => commonStorageOperations.ClientUpdateInstanceStatus(s, guidId, instanceStatus)));

            // Runs after the write and is skipped when the new mode is UploadSucceed.
            if (instanceStatus.Mode != RvmInstanceState.UploadSucceed)
            {
                validate.ValidateInstanceNotArchived(guidId, ServerPublicApiEvents.RvmInstanceNotFound);
            }
        }

        /// <summary>
        /// True when the stored mode is UploadSucceed, RetireCancelling or Retired; any incoming
        /// mode is then ignored.
        /// </summary>
        private static bool IsStickyStatus(Guid guidId, RvmInstanceStatus instanceStatus, RvmInstance instance)
        {
            if (instance.Status.Mode == RvmInstanceState.UploadSucceed ||
                instance.Status.Mode == RvmInstanceState.RetireCancelling ||
                instance.Status.Mode == RvmInstanceState.Retired)
            {
                logger.DebugFormat(
                    "Ignoring status update to {0} for instance {1} since its status is {2}", instanceStatus.Mode.ToString(),
                    guidId, instance.Status.Mode.ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Before downloading, the client will call this function with NeedsDownload status and after the download was succeeding 
        /// the client will call caller function with Completed status, that's why the client will be sent RvmRestrictionSettings just 
        /// when the status is NeedsDownload, at this time the status will be updated with the instance previous status, 
        /// after the client's call with Completed status that this status will update. The reason for this tirck is that
        /// when the client start to download just after Sync and updating the status , this update will just timestamp modification 
        /// on instanceRelated table and this why we won't send the restruction. In This case the here status will be NeedsDownload.
        /// </summary>
        private void IgnoreNeedsDownload(Guid guidId, RvmInstanceStatus instanceStatus)
        {
            // Reads the instance again rather than using the one the caller validated.
            var instance = storage.RunQuery((s => commonStorageOperations.GetInstance(s, guidId)));

            if (instanceStatus.Mode == RvmInstanceState.Needs_Download)
            {
                // Example: with stored mode NeedsAttention, an incoming Needs_Download is written
                // as NeedsAttention, so the stored mode does not change.
                instanceStatus.Mode = instance.Status.Mode;
            }
        }


        public void UpdateRestrictionWithoutServerUrl(string serverUrl)
        {
            storage.RunUpdate((s => commonStorageOperations.UpdateRestrictionWithoutServerUrl(s, serverUrl)));
        }

        public bool IsServerSupportsNetCreateProvisionPackage()
        {
            var os = Environment.OSVersion;
            var osVersion = os.Version;
            // Compares the version of the OS this server runs on. For example, 6.1 gives a
            // negative result and false, while 6.2 or 10.0 gives true.
            return osVersion.CompareTo(Version.Parse("6.2")) >= 0;
        }

        #endregion
       
        #region getawesome

        public RvmRestrictionSettings GetRvmRestrictionForInstance(Guid guidId, DateTime? ifModifiedSince)
        {
            // Uses a different error code from UpdateInstanceStatus for the same checks.
            validate.ValidateGuidIsNotNull(guidId, ServerPublicApiEvents.InstanceNotFoundErrorCode);
            validate.ValidateGuidNotEmpty(guidId, ServerPublicApiEvents.InstanceNotFoundErrorCode);

            var instance = storage.RunQuery((s => commonStorageOperations.GetInstance(s, guidId)));

            // For an unknown id, returns the default settings with current certificates, marked
            // revoked. ifModifiedSince is not applied and no sync is recorded.
            if (instance == null)
            {
                var restriction = RvmDefultRestrictions.DefultRestrictions.RestrictionSettings;
                restriction.Certificates = storage.RunQuery((s => commonStorageOperations.GetAllCertificates(s)));

                restriction.Revoked = true;
                return restriction;
            }

            if (instance.Obsolete)
            {
                // Takes the attached policy's settings when there is one, else the instance's own.
                var restriction = instance.Restriction == null ? instance.RestrictionSettings : instance.Restriction.RestrictionSettings;
                restriction.Certificates = storage.RunQuery((s => commonStorageOperations.GetAllCertificates(s)));
                restriction.Wiped = instance.Wiped;
                //It has to be revoked since the instance is obsolete
                restriction.Revoked = true;
                restriction.MacAddress = instance.MacAddress;
                // Records the sync even though ifModifiedSince is not used on this path.
                storage.RunUpdate(s => commonStorageOperations.UpdateInstanceLastSync(s, instance));

                return restriction;
            }

            var restrictionSettings = storage.RunQuery((s => commonStorageOperations.GetRvmRestrictionForInstance(s, guidId, ifModifiedSince)));

            // Re-reads the instance after the restriction query; the last sync is recorded even
            // when no settings come back.
            instance = storage.RunQuery((s => commonStorageOperations.GetInstance(s, guidId)));
            storage.RunUpdate((s => commonStorageOperations.UpdateInstanceLastSync(s, instance)));


            // A null result from the query is returned as is, with none of the fields below filled
            // in.
            if (restrictionSettings != null)
            {
                restrictionSettings.Certificates = storage.RunQuery((s => commonStorageOperations.GetAllCertificates(s)));
                // Uses instance-level USB rules when no policy is attached, otherwise the policy's
                // rules looked up by its ID.
                restrictionSettings.UsbRestrictions = instance.Restriction == null
                                                          ? RvmEnvironment.RvmApiLogic.GetInstanceUsbRestrictions(instance.ID, true)
                                                          : RvmEnvironment.RvmApiLogic.GetPolicyUsbRestrictions(instance.Restriction.ID, true);
                restrictionSettings.Revoked = instance.Revoked;
                restrictionSettings.Wiped = instance.Wiped;

                // Example: a null or empty Domain gives false; any other text gives true.
                restrictionSettings.HasDjoin = !String.IsNullOrEmpty(instance.Domain);

                // These are always taken from the instance's own settings, whatever source the
                // query used.
                restrictionSettings.RequirePasswordChange = instance.RestrictionSettings.RequirePasswordChange;
                restrictionSettings.PowerOnPasswordToAd = instance.RestrictionSettings.PowerOnPasswordToAd;

                // Must run after Revoked is copied above, since it can only set Revoked to true
                // and would otherwise be overwritten.
                FakeRevokeIfNeeded(instance, restrictionSettings);

                restrictionSettings.MacAddress = instance.MacAddress;
            }

            return restrictionSettings;
        }

        /// <summary>
        /// Example: with instance.Revoked false and mode NeedsAttention, the result has Revoked
        /// true; other modes keep the copied value.
        /// </summary>
        private void FakeRevokeIfNeeded(RvmInstance instance, RvmRestrictionSettings restriction)
        {
            if (instance.Status.Mode == RvmInstanceState.NeedsAttention ||
                instance.Status.Mode == RvmInstanceState.RetireCancelling ||
                instance.Status.Mode == RvmInstanceState.Retired)
            {
                restriction.Revoked = true;
            }
        }

        #endregion
    }
}
