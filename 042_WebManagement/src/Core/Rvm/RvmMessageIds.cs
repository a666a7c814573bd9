using System;
using Ralsalia.Common.Events;

namespace Web.Management.Core.Rvm {
    /// <summary>
    /// Builds the message keys the client looks up for RVM API failures. Keys are built from enum
    /// member names via ToString, so renaming any member of Entity, ApiCall or Error changes the
    /// key text.
    /// </summary>
    public class RvmMessageIds {
        public const string rvm = "rvm";
        public enum Entity {
            entitlements,
            instances,
        }

        public enum ApiCall {
            getEntitlementFailed,
            getSourceVmsForUserFailed,
            registerInstanceFailed,
            getInstanceSetupFailed,
            updateInstanceStatusFailed,
            getInstancePoliciesFailed,
            getInstanceKeysFailed,
            updateInstanceKeysFailed,
            deleteInstanceKeysFailed,
            macaddressAssignmentFailed,
        }

        public enum Error {
            invalidInput,
            vmNotFound,
            userMismatch,
            userNotFound,
            userNotMemeberOfEntitlement,
            policyExpired,
            instanceVmIdAlreadyExists,
            instanceNotFound,
            entitlementNotFound,
            instanceIsArchived,
            insufficientDomainJoinInfo,
            generalError,
            badCredentials,
            accountLocked,
            passwordExpired,
            accountDisabled,
            accountExpired,
            MultipleVmsBlocked,
            apiVersionMismatch,
            instanceIsRevoked,
            instanceIsNotMarkedForWipe,
            noEntitlementsForUserWereFound,
            noMacAddressCapacity,
            invalidMacAddressRange,
        }

        public enum LogonFailureErrorCodes {
            ERROR_LOGON_FAILURE = 1326,
            ERROR_PASSWORD_EXPIRED = 1330,
            ERROR_ACCOUNT_DISABLED = 1331,
            ERROR_ACCOUNT_LOCKED_OUT = 1909,
            ERROR_ACCOUNT_EXPIRED = 1793,
        }

        /// <summary>
        /// Chooses the entity and call for each RVM major code. Any major code not listed here gets
        /// the two-part general key "rvm.generalError", whatever the minor code is.
        /// </summary>
        public static string GetMessageId(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode) {
            switch (majorCode) {
                case ServerEventMajorCode.MJC_GET_RVM_ENTITLEMENT:
                    return GetMessageId(minorCode, Entity.entitlements, ApiCall.getEntitlementFailed);
                case ServerEventMajorCode.MJC_GET_RVM_SOURCE_VMS_FOR_USER:
                    return GetMessageId(minorCode, Entity.entitlements, ApiCall.getSourceVmsForUserFailed);
                case ServerEventMajorCode.MJC_REGISTER_RVM_INSTANCE:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.registerInstanceFailed);
                case ServerEventMajorCode.MJC_UPDATE_RVM_INSTANCE_STATUS:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.updateInstanceStatusFailed);
                case ServerEventMajorCode.MJC_GET_RVM_INSTANCE_POLICIES:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.getInstancePoliciesFailed);
                case ServerEventMajorCode.MJC_GET_RVM_INSTANCE_SETUP:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.getInstanceSetupFailed);
                case ServerEventMajorCode.MJC_GET_RVM_INSTANCE_KEYS:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.getInstanceKeysFailed);
                case ServerEventMajorCode.MJC_UPDATE_RVM_INSTANCE_KEYS:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.updateInstanceKeysFailed);
                case ServerEventMajorCode.MJC_DELETE_RVM_INSTANCE_KEYS:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.deleteInstanceKeysFailed);
            }

            return GetGeneralMessageId();
        }

        /// <summary>
        /// Maps a minor code to an Error. Several minor codes share one Error, and any code not
        /// listed falls to generalError. For example, MNC_VM_NOT_FOUND with instances and
        /// registerInstanceFailed gives "rvm.instances.registerInstanceFailed.vmNotFound".
        /// </summary>
        public static string GetMessageId(ServerEventMinorCode minorCode, Entity entity, ApiCall call) {
            switch (minorCode) {
                case ServerEventMinorCode.MNC_REST_INVALID_JSON_REQUEST:
                case ServerEventMinorCode.MNC_REST_INVALID_PARAMETERS:
                case ServerEventMinorCode.MNC_VMS_NOT_FOUND:
                    return GetMessageId(entity, call, Error.invalidInput);
                case ServerEventMinorCode.MNC_VM_NOT_FOUND:
                    return GetMessageId(entity, call, Error.vmNotFound);
                case ServerEventMinorCode.MNC_USER_NOT_FOUND:
                    return GetMessageId(entity, call, Error.userNotFound);
                case ServerEventMinorCode.MNC_USER_MISMATCH:
                    return GetMessageId(entity, call, Error.userMismatch);
                case ServerEventMinorCode.MNC_USER_NOT_IN_ENTITLEMENT:
                    return GetMessageId(entity, call, Error.userNotMemeberOfEntitlement);
                case ServerEventMinorCode.MNC_POLICY_EXPIRED:
                    return GetMessageId(entity, call, Error.policyExpired);
                case ServerEventMinorCode.MVM_INSTANCE_WITH_VM_ALREADY_EXISTS:
                    return GetMessageId(entity, call, Error.instanceVmIdAlreadyExists);
                case ServerEventMinorCode.MVM_INSTANCE_NOT_FOUND:
                    return GetMessageId(entity, call, Error.instanceNotFound);
                case ServerEventMinorCode.MVM_ENTITLEMENT_NOT_FOUND:
                    return GetMessageId(entity, call, Error.entitlementNotFound);
                case ServerEventMinorCode.MVM_INSTANCE_ALREADY_ARCHIVED:
                    return GetMessageId(entity, call, Error.instanceIsArchived);
                case ServerEventMinorCode.MVM_INSTANCE_INSUFFICIENT_DOMAIN_JOIN_INFO:
                    return GetMessageId(entity, call, Error.insufficientDomainJoinInfo);
                case ServerEventMinorCode.MNC_NO_ENTITLEMENT_FOR_USER:
                case ServerEventMinorCode.MNC_NO_ENTITLEMENT_FOR_MAC:
                case ServerEventMinorCode.MNC_MULTIPLE_VMS_BLOCKED:
                    return GetMessageId(entity, call, Error.MultipleVmsBlocked);
                case ServerEventMinorCode.MNC_RVM_SERVER_INSTANCE_IS_REVOKED:
                    return GetMessageId(entity, call, Error.instanceIsRevoked);
                case ServerEventMinorCode.MNC_RVM_SERVER_TOKEN_WAS_NOT_MARKED_FOR_WIPE:
                    return GetMessageId(entity, call, Error.instanceIsNotMarkedForWipe);
                case ServerEventMinorCode.MNC_VM_NO_ENTITLEMENTS_FOUND:
                    return GetMessageId(entity, call, Error.noEntitlementsForUserWereFound);
                case ServerEventMinorCode.MVM_MAC_ADDRESSES_NO_CAPACITY:
                    return GetMessageId(entity, call, Error.noMacAddressCapacity);
                case ServerEventMinorCode.MVM_MAC_ADDRESSES_INVALID_RANGE:
                    return GetMessageId(entity, call, Error.invalidMacAddressRange);
                default:
                    return GetMessageId(entity, call, Error.generalError);
            }
        }


        /// <summary>
        /// Four-part key of the form "rvm.&lt;entity&gt;.&lt;call&gt;.&lt;error&gt;", for example
        /// "rvm.entitlements.getEntitlementFailed.invalidInput".
        /// </summary>
        public static string GetMessageId(Entity entity, ApiCall call, Error error) {
            return String.Format("{0}.{1}.{2}.{3}", rvm, entity.ToString(), call.ToString(), error.ToString());
        }
        /// <summary>
        /// Two-part key with no entity or call, for example "rvm.apiVersionMismatch". It is used
        /// for errors that are not tied to one API call.
        /// </summary>
        public static string GetMessageId(Error error) {
            return String.Format("{0}.{1}", rvm, error.ToString());
        }

        public static string GetGeneralMessageId() {
            return GetMessageId(Error.generalError);
        }

        public static string GetApiVersionMismatchMessageId() {
            return GetMessageId(Error.apiVersionMismatch);
        }

        /// <summary>
        /// Takes a Win32 logon error number whose known values are listed in
        /// LogonFailureErrorCodes. Any other number, including zero, still yields
        /// "rvm.badCredentials", so the result is never a general error.
        /// </summary>
        public static string GetBadCredentialsMessageId(int win32Error) {
            Error error;
            switch (win32Error) {
                case (int)RvmMessageIds.LogonFailureErrorCodes.ERROR_LOGON_FAILURE:
                    error = Error.badCredentials;
                    break;
                case ((int)RvmMessageIds.LogonFailureErrorCodes.ERROR_ACCOUNT_LOCKED_OUT):
                    error = Error.accountLocked;
                    break;
                case ((int)RvmMessageIds.LogonFailureErrorCodes.ERROR_PASSWORD_EXPIRED):
                    error = Error.passwordExpired;
                    break;
                case ((int)RvmMessageIds.LogonFailureErrorCodes.ERROR_ACCOUNT_DISABLED):
                    error = Error.accountDisabled;
                    break;
                case ((int)RvmMessageIds.LogonFailureErrorCodes.ERROR_ACCOUNT_EXPIRED):
                    error = Error.accountExpired;
                    break;
                default:
                    error = Error.badCredentials;
                    break;
            }
            return GetMessageId(error);
        }
    }
}
