/*
 * Builds dotted message ids from server event codes so that callers can report failures with a
 * stable key. The major-code overload picks an entity and an API call, and the minor-code overload
 * picks an Error. The three-part overload then joins them after the rvm prefix. Unmapped codes
 * fall back to generalError: as the two-part rvm.generalError at the major level, or as a
 * four-part id ending in generalError at the minor level. GetBadCredentialsMessageId separately
 * turns a Win32 logon error number into a two-part id.
 */
using System;
using Ralsalia.Common.Events;

namespace Web.Management.Core.Rvm {
    public class RvmMessageIds {
        public const string rvm = "rvm";
        /// <summary>
        /// Member names become id segments through ToString, so renaming any member in these enums
        /// changes every id built from it.
        /// </summary>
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

        /// <summary>
        /// Win32 error numbers returned by a failed logon; GetBadCredentialsMessageId casts these
        /// values to int and compares them with its argument.
        /// </summary>
        public enum LogonFailureErrorCodes {
            ERROR_LOGON_FAILURE = 1326,
            ERROR_PASSWORD_EXPIRED = 1330,
            ERROR_ACCOUNT_DISABLED = 1331,
            ERROR_ACCOUNT_LOCKED_OUT = 1909,
            ERROR_ACCOUNT_EXPIRED = 1793,
        }

        /// <summary>
        /// Chooses the entity and call for a major code; JOIN_DOMAIN_FAILED is reported as
        /// getInstanceSetupFailed. A major code with no case, such as CREATE_ENTITLEMENT_FAILED,
        /// ignores the minor code entirely.
        /// </summary>
        public static string GetMessageId(ServerEventMajorCode majorCode, ServerEventMinorCode minorCode) {
            switch (majorCode) {
                case ServerEventMajorCode.GET_ENTITLEMENT_FAILED:
                    return GetMessageId(minorCode, Entity.entitlements, ApiCall.getEntitlementFailed);
                case ServerEventMajorCode.GET_SOURCE_VMS_FOR_USER_FAILED:
                    return GetMessageId(minorCode, Entity.entitlements, ApiCall.getSourceVmsForUserFailed);
                case ServerEventMajorCode.REGISTER_RVM_INSTANCE_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.registerInstanceFailed);
                case ServerEventMajorCode.UPDATE_INSTANCE_STATUS_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.updateInstanceStatusFailed);
                case ServerEventMajorCode.GET_INSTANCE_POLICY_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.getInstancePoliciesFailed);
                case ServerEventMajorCode.JOIN_DOMAIN_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.getInstanceSetupFailed);
                case ServerEventMajorCode.GET_INSTANCE_KEY_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.getInstanceKeysFailed);
                case ServerEventMajorCode.UPDATE_INSTANCE_KEY_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.updateInstanceKeysFailed);
                case ServerEventMajorCode.DELETE_INSTANCE_KEY_FAILED:
                    return GetMessageId(minorCode, Entity.instances, ApiCall.deleteInstanceKeysFailed);
            }

            // The fallback is the two-part rvm.generalError, which carries no entity or call
            // segment.
            return GetGeneralMessageId();
        }

        /// <summary>
        /// Maps a minor code to an Error. Several minor codes share one Error, and any code not
        /// listed falls to generalError. For example, NO_RVM_SOURCE_VM with instances and
        /// registerInstanceFailed gives "rvm.instances.registerInstanceFailed.vmNotFound".
        /// </summary>
        public static string GetMessageId(ServerEventMinorCode minorCode, Entity entity, ApiCall call) {
            switch (minorCode) {
                case ServerEventMinorCode.REST_INVALID_JSON_REQUEST:
                case ServerEventMinorCode.REST_INVALID_PARAMETERS:
                case ServerEventMinorCode.RVM_SOURCE_VMS_NOT_FOUND:
                    return GetMessageId(entity, call, Error.invalidInput);
                case ServerEventMinorCode.NO_RVM_SOURCE_VM:
                    return GetMessageId(entity, call, Error.vmNotFound);
                case ServerEventMinorCode.NO_USER_MATCHES:
                    return GetMessageId(entity, call, Error.userNotFound);
                case ServerEventMinorCode.RVM_USER_MISMATCH:
                    return GetMessageId(entity, call, Error.userMismatch);
                case ServerEventMinorCode.NO_USER_PERMISSIONS_TO_ENTITLEMENT:
                    return GetMessageId(entity, call, Error.userNotMemeberOfEntitlement);
                case ServerEventMinorCode.RVM_RESTRICTION_EXPIRED:
                    return GetMessageId(entity, call, Error.policyExpired);
                case ServerEventMinorCode.RVM_INSTANCE_ALREADY_EXIST:
                    return GetMessageId(entity, call, Error.instanceVmIdAlreadyExists);
                case ServerEventMinorCode.NO_RVM_INSTANCE_FOUND:
                    return GetMessageId(entity, call, Error.instanceNotFound);
                case ServerEventMinorCode.NO_RVM_ENTITLEMENT_FOUND:
                    return GetMessageId(entity, call, Error.entitlementNotFound);
                case ServerEventMinorCode.RVM_INSTANCE_ARCHIVED:
                    return GetMessageId(entity, call, Error.instanceIsArchived);
                case ServerEventMinorCode.INSUFFICIENT_DOMAIN_JOIN_CONFIGURATION:
                    return GetMessageId(entity, call, Error.insufficientDomainJoinInfo);
                // Both missing-entitlement codes share MultipleVmsBlocked with
                // MULTIPLE_VMS_ARE_NOT_ALLOWED_NEW; entitlementNotFound comes only from
                // NO_RVM_ENTITLEMENT_FOUND.
                case ServerEventMinorCode.NO_ENTITLEMENT_FOR_USER:
                case ServerEventMinorCode.NO_ENTITLEMENT_FOR_MAC:
                case ServerEventMinorCode.MULTIPLE_VMS_ARE_NOT_ALLOWED_NEW:
                    return GetMessageId(entity, call, Error.MultipleVmsBlocked);
                case ServerEventMinorCode.RVM_INSTANCE_REVOKED:
                    return GetMessageId(entity, call, Error.instanceIsRevoked);
                case ServerEventMinorCode.VM_IS_NOT_PENDING_WIPE:
                    return GetMessageId(entity, call, Error.instanceIsNotMarkedForWipe);
                case ServerEventMinorCode.NO_RVM_ENTITLEMENT_FOR_VM:
                    return GetMessageId(entity, call, Error.noEntitlementsForUserWereFound);
                case ServerEventMinorCode.RVM_MACADDRESSRANGE_NO_CAPACITY:
                    return GetMessageId(entity, call, Error.noMacAddressCapacity);
                case ServerEventMinorCode.RVM_INVALID_ENTITLEMENT:
                    return GetMessageId(entity, call, Error.invalidMacAddressRange);
                default:
                    return GetMessageId(entity, call, Error.generalError);
            }
        }


        /// <summary>
        /// Joins the four segments with dots. For example, instances, getInstanceKeysFailed and
        /// instanceNotFound give rvm.instances.getInstanceKeysFailed.instanceNotFound.
        /// </summary>
        public static string GetMessageId(Entity entity, ApiCall call, Error error) {
            return String.Format("{0}.{1}.{2}.{3}", rvm, entity.ToString(), call.ToString(), error.ToString());
        }
        /// <summary>
        /// Two-part form with no entity or call; apiVersionMismatch, for example, gives
        /// rvm.apiVersionMismatch.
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
        /// Maps a Win32 logon error to a credential id. For example, 1909 gives rvm.accountLocked
        /// and 1330 gives rvm.passwordExpired; 1326, or any number not listed, gives
        /// rvm.badCredentials.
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
