/*
 * Wraps a single Code value in an object that callers compare by value and classify through
 * boolean properties. Common results are built once as static instances and handed out by getters.
 * Equality follows one chain: the == and != operators go through object.Equals, which calls the
 * Equals(object) override, which calls the virtual Equals(ServerError), so subclass overrides take
 * part. That last step also requires matching runtime types, so a subclass instance never equals a
 * plain ServerError holding the same code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Common
{
    /// <summary>
    /// KnownType lets data contract serialization read and write the four listed types wherever a
    /// ServerError is declared; any further type stored in such a member would also need an entry
    /// here.
    /// </summary>
    [Serializable]
    [KnownType(typeof (NotEnoughDiskSpaceError))]
    [KnownType(typeof (GatewayAuthRequiredError))]
    [KnownType(typeof (UserAuthenticationError))]
    [KnownType(typeof (CanceledByUserError))]
    public class ServerError : IEquatable<ServerError>
    {
        /// <summary>
        /// server error code
        /// </summary>
        public enum Code
        {
            /// <summary>
            /// Only Success is pinned to 0; every later member is one more than the one before it,
            /// so CanceledByUser is 1 and InProgress is 2, and inserting or reordering a member
            /// changes the number of every member after it.
            /// </summary>
            Success = 0,
            CanceledByUser,
            InProgress,
            FileNotFound,
            DiskWriteFailed,
            DiskReadFailed,
            IncorrectManifestData,
            InvalidParameter,
            Timeout,
            InvalidMailbox,
            PvdNotAssigned,
            NoCalculations,
            BadImageVersion,
            NetworkError,
            RejectedContainer,
            InternalError,
            ServerInternalError,
            FileTransferError,
            SignatureMismatchError,
            FlattenningError,
            DatabaseError,
            AlreadyAuthenticated,
            Authenticating,
            PvdPending,
            PendingRemoval,
            Suspended,
            InvalidAgentState,
            NotEnoughDiskSpace,
            ThresholdExceeded,
            ArchiveNoLongerAvailable,
            BaseImageNoLongerExists,
            ServerNotEnoughDiskSpace,
            SoftwareVersionNeedUpgrade,
            SoftwareVersionRejected,
            ConnectFailure,
            InconsistentReflectorState,
            BranchReflectorRetry,
            RemoteStorageNotAvailable,
            RetryAuthenticate,
            BiClonePending,
            PendingUserAuthentication,
            UserAuthenticationFailed,
            UserAuthenticationNotAvailable,
            CurrentlyNotSupportedAction,
            SoftwareVersionIsTooOld,
            SoftwareVersionIsIncompatible,
            CannotAccessEncryptedFile,
            VssFailure,
            CannotEncryptFile,
            ProvisioningBiClonePending,
            RebaseBiClonePending,
            UploadPartiallySucceededError,
            PartialDiffOutOfSync,
            StorageCorrupted,
            Deferred, // Server error
            BranchReflectorAbsence,
            BranchReflectorBusy,
            BranchReflectorCaching,
            GatewayAuthenticationRequired,
            GatewayWrongFormat,
            GatewayNetworkError,
            GatewayServerInternalError,
            GatewayRegistrationFailed,
            GatewayDuplicateRegistration,
            OfflineDomainJoinFailed,
            SecurityExpired,
            SecurityServiceError,
            CouldNotRetrieveBootInfo,
            FileNotRetrievableAtThisMoment,
            AccinstGuidAlreadyInUse,
            AccinstUserCannotCreateMobileId,
            /// <summary>
            /// The transfer completed, but a drive letter of the CVD changed meanwhile.
            /// </summary>
            DiskLetterChanged,
            /// <summary>
            /// Members listed on one line still number in source order, so UploadCorrupt is one
            /// more than DiskLetterChanged.
            /// </summary>
            UploadCorrupt, UploadTooLarge, UploadFilesQuotaExceeded, UploadDirectoryTooLarge, UploadAborted,
            TransferredAlready, DatabaseLock, CompletedAlready, FailedToApplyChanges,
            VolumeLayerCreationFailed, VssSnapshotValidationFailed,
        };

        /// <summary>
        /// The only state; set once by the constructor and the sole input to the hash code,
        /// ToString and all classification properties.
        /// </summary>
        private readonly Code code;

        #region Static fields

        /// <summary>
        /// Each shared instance is created once by the type initializer and returned to every
        /// caller; codes without an entry here, such as DatabaseError or Suspended, have to be
        /// built with the constructor, and those new instances still compare equal to others with
        /// the same code.
        /// </summary>
        private static readonly ServerError success = new ServerError(Code.Success);
        private static readonly ServerError internalError = new ServerError(Code.InternalError);
        private static readonly ServerError invalidAgentState = new ServerError(Code.InvalidAgentState);
        private static readonly ServerError networkError = new ServerError(Code.NetworkError);
        private static readonly ServerError thresholdExceeded = new ServerError(Code.ThresholdExceeded);
        /// <summary>
        /// Unlike its neighbours this is a CanceledByUserError with CancelSource.Undefined, so by
        /// the exact-type check in Equals(ServerError), new ServerError(Code.CanceledByUser) ==
        /// ServerError.CancelledByUser is false.
        /// </summary>
        private static readonly ServerError cancelledByUser = new CanceledByUserError(CancelSource.Undefined);
        private static readonly ServerError badImageVersion = new ServerError(Code.BadImageVersion);
        private static readonly ServerError softwareVersionNeedUpgrade = new ServerError(Code.SoftwareVersionNeedUpgrade);
        private static readonly ServerError softwareVersionRejected = new ServerError(Code.SoftwareVersionRejected);
        private static readonly ServerError fileNotFound = new ServerError(Code.FileNotFound);
        private static readonly ServerError archiveNoLongerAvailable = new ServerError(Code.ArchiveNoLongerAvailable);
        private static readonly ServerError inProgress = new ServerError(Code.InProgress);
        private static readonly ServerError retryAuthenticate = new ServerError(Code.RetryAuthenticate);
        private static readonly ServerError remoteStorageNotAvailable = new ServerError(Code.RemoteStorageNotAvailable);
        private static readonly ServerError branchReflectorRetry = new ServerError(Code.BranchReflectorRetry);
        private static readonly ServerError connectFailure = new ServerError(Code.ConnectFailure);
        private static readonly ServerError rejectedContainer = new ServerError(Code.RejectedContainer);
        private static readonly ServerError incorrectManifestData = new ServerError(Code.IncorrectManifestData);
        private static readonly ServerError pvdPending = new ServerError(Code.PvdPending);
        private static readonly ServerError inconsistentReflectorState = new ServerError(Code.InconsistentReflectorState);
        private static readonly ServerError timeout = new ServerError(Code.Timeout);
        private static readonly ServerError currentlyNotSupportedAction = new ServerError(Code.CurrentlyNotSupportedAction);
        private static readonly ServerError softwareVersionIsTooOld = new ServerError(Code.SoftwareVersionIsTooOld);
        private static readonly ServerError softwareVersionIsIncompatible = new ServerError(Code.SoftwareVersionIsIncompatible);
        private static readonly ServerError cannotAccessEncryptedFile = new ServerError(Code.CannotAccessEncryptedFile);
        private static readonly ServerError cannotEncryptFile = new ServerError(Code.CannotEncryptFile);
        private static readonly ServerError deffered = new ServerError(Code.Deferred);
        private static readonly ServerError branchReflectorNotAvailable = new ServerError(Code.BranchReflectorAbsence);
        private static readonly ServerError branchReflectorBusy = new ServerError(Code.BranchReflectorBusy);
        private static readonly ServerError branchReflectorCaching = new ServerError(Code.BranchReflectorCaching);
        private static readonly ServerError gatewayAuthenticationRequired = new ServerError(Code.GatewayAuthenticationRequired);
        private static readonly ServerError gatewayWrongFormat = new ServerError(Code.GatewayWrongFormat);
        private static readonly ServerError gatewayNetworError = new ServerError(Code.GatewayNetworkError);
        private static readonly ServerError gatewayRegistrationFailed = new ServerError(Code.GatewayRegistrationFailed);
        private static readonly ServerError gatewayDuplicateRegistration = new ServerError(Code.GatewayDuplicateRegistration);
        private static readonly ServerError offlineDomainJoinRejected = new ServerError(Code.OfflineDomainJoinFailed);
        private static readonly ServerError alreadyAuthenticated = new ServerError(Code.AlreadyAuthenticated);
        #endregion

        #region Static properties

        /// <summary>
        /// Each getter returns the same stored instance on every call, so
        /// ReferenceEquals(ServerError.Timeout, ServerError.Timeout) is true.
        /// </summary>
        public static ServerError Success { get { return success; } }

        public static ServerError AlreadyAuthenticated { get { return alreadyAuthenticated; } }

        public static ServerError InternalError { get { return internalError; } }

        public static ServerError InvalidAgentState { get { return invalidAgentState; } }

        public static ServerError NetworkError { get { return networkError; } }

        public static ServerError CancelledByUser { get { return cancelledByUser; } }

        public static ServerError ThresholdExceeded { get { return thresholdExceeded; } }

        public static ServerError BadImageVersion { get { return badImageVersion; } }

        public static ServerError SoftwareVersionNeedUpgrade { get { return softwareVersionNeedUpgrade; } }

        public static ServerError SoftwareVersionRejected { get { return softwareVersionRejected; } }

        public static ServerError FileNotFound { get { return fileNotFound; } }

        public static ServerError ArchiveNoLongerAvailable { get { return archiveNoLongerAvailable; } }

        public static ServerError InProgress { get { return inProgress; } }

        public static ServerError RetryAuthenticate { get { return retryAuthenticate; } }

        public static ServerError RemoteStorageNotAvailable { get { return remoteStorageNotAvailable; } }

        public static ServerError ConnectFailure { get { return connectFailure; } }

        public static ServerError RejectedContainer { get { return rejectedContainer; } }

        public static ServerError IncorrectManifestData { get { return incorrectManifestData; } }

        public static ServerError PvdPending { get { return pvdPending; } }

        public static ServerError InconsistentReflectorState { get { return inconsistentReflectorState; } }

        public static ServerError Timeout { get { return timeout; } }

        public static ServerError CurrentlyNotSupportedAction { get { return currentlyNotSupportedAction; } }

        public static ServerError SoftwareVersionIsTooOld { get { return softwareVersionIsTooOld; } }

        public static ServerError SoftwareVersionIsIncompatible { get { return softwareVersionIsIncompatible; } }

        public static ServerError CannotAccessEncryptedFile { get { return cannotAccessEncryptedFile; } }

        public static ServerError CannotEncryptFile { get { return cannotEncryptFile; } }

        public static ServerError Deferred { get { return deffered; } }

        public static ServerError BranchReflectorRetry { get { return branchReflectorRetry; } }

        /// <summary>
        /// Carries Code.BranchReflectorAbsence, so ToString gives "BranchReflectorAbsence" and
        /// IsBranchReflectorRetryStatus is true for it.
        /// </summary>
        public static ServerError BranchReflectorNotAvailable { get { return branchReflectorNotAvailable; } }

        public static ServerError BranchReflectorBusy { get { return branchReflectorBusy; } }

        public static ServerError BranchReflectorCaching { get { return branchReflectorCaching; } }

        /// <summary>
        /// Holds Code.GatewayAuthenticationRequired, so IsGatewayError is true for it.
        /// </summary>
        public static ServerError GatewayAuthenticaionRequired { get { return gatewayAuthenticationRequired; } }

        public static ServerError GatewayWrongFormat { get { return gatewayWrongFormat; } }

        public static ServerError GatewayNetworkError { get { return gatewayNetworError; } }

        public static ServerError GatewayRegistrationFailed { get { return gatewayRegistrationFailed; } }

        public static ServerError GatewayDuplicateRegistration { get { return gatewayDuplicateRegistration; } }

        /// <summary>
        /// Holds Code.OfflineDomainJoinFailed, so ToString gives "OfflineDomainJoinFailed".
        /// </summary>
        public static ServerError OfflineDomainJoinRejected { get { return offlineDomainJoinRejected; } }
        #endregion

        /// <summary>
        /// Stores the code without checking it, so a cast number outside the enum is kept as is;
        /// for example (Code)999 makes an error whose ToString is "999" and for which every
        /// classification property is false.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA2212:DoNotMarkEnumsWithFlagsAttribute",
            Justification = "Serializable require constructor")]
        public ServerError(Code code)
        {
            this.code = code;
        }

        #region Properties

        public Code ErrorCode { get { return this.code; } }

        /// <summary>
        /// Virtual so a subclass can decide success itself; the base answers true only for
        /// Code.Success.
        /// </summary>
        public virtual bool IsSuccess { get { return this.code == Code.Success; } }

        public bool IsRejectedContainer { get { return this.code == Code.RejectedContainer; } }

        public bool IsPvdNotAssigned { get { return this.code == Code.PvdNotAssigned; } }

        /// <summary>
        /// True for the three branch reflector states Absence, Busy and Caching;
        /// Code.BranchReflectorRetry itself is not among them, so
        /// ServerError.BranchReflectorRetry.IsBranchReflectorRetryStatus is false.
        /// </summary>
        public bool IsBranchReflectorRetryStatus
        {
            get
            {
                return
                    this.code == Code.BranchReflectorAbsence ||
                    this.code == Code.BranchReflectorBusy ||
                    this.code == Code.BranchReflectorCaching;
            }
        }

        public bool RetryableUploadError
        {
            get
            {
                // The six case labels fall through to one return true; any other code, Timeout and
                // ConnectFailure included, reaches return false.
                switch (ErrorCode)
                {
                // network connection error
                case Code.NetworkError:
                // DB connection error
                case Code.DatabaseError:
                // server storage error (e.g. partial diff retention failed)
                case Code.RemoteStorageNotAvailable:
                // agent or server toggles to suspended during upload
                case Code.Suspended:
                // toggle from cached commit to edited commit during upload
                case Code.InvalidAgentState:
                // user's quota is exceeded
                case Code.ThresholdExceeded:

                    return true;
                }
                return false;
            }
        }

        public bool IsGatewayError
        {
            get
            {
                // Four gateway codes count; GatewayRegistrationFailed and
                // GatewayDuplicateRegistration do not, so IsGatewayError is false for
                // ServerError.GatewayRegistrationFailed.
                return this.code == Code.GatewayNetworkError ||
                    this.code == Code.GatewayWrongFormat ||
                    this.code == Code.GatewayAuthenticationRequired ||
                    this.code == Code.GatewayServerInternalError;
            }
        }
        #endregion

        /// <summary>
        /// Compares two ServerError's
        /// </summary>
        /// <param name="obj">ServerError to be compared with</param>
        /// <returns>is equal</returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:ValidateArgumentsOfPublicMethods",
            MessageId = "1",
            Justification = "Testing for null was done")]
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // A non-null object that is not a ServerError fails the as cast and gives false; a
            // ServerError is passed to the virtual Equals(ServerError), so an override in a
            // subclass decides the result.
            ServerError serverError = obj as ServerError;

            if (serverError == null)
            {
                return false;
            }

            return this.Equals(serverError);
        }

        public override int GetHashCode()
        {
            // Hashes the code only, which keeps equal errors on equal hashes since Equals also
            // requires equal codes; a subclass instance and a plain ServerError with the same code
            // share a hash while being unequal, which hashing permits.
            return code.GetHashCode();
        }

        /// <summary>
        /// Compares two ServerError.
        /// Note: This function is overriden in some children and can't be sealed 
        /// !!!USE IN EQUATIONS!!!
        /// </summary>
        /// <param name="other">ServerError to be compared with</param>
        /// <returns>is equal</returns>
        public virtual bool Equals(ServerError other)
        {
            // Here == is the overloaded operator, which calls object.Equals(other, null): that
            // returns true at once when other is null and false otherwise, without calling back
            // into this method.
            if (other == null)
            {
                return false;
            }

            // Exact runtime types must match, so a subclass instance and a plain ServerError are
            // never equal here even with the same code.
            if (this.GetType() != other.GetType())
                return false;
            return this.code == other.code;
        }

        /// <summary>
        /// return the Code (not the container type)
        /// </summary>
        /// <returns>the code name</returns>
        public override string ToString()
        {
            // Gives only the enum name, so subclass data and the subclass type do not appear;
            // ServerError.Timeout prints "Timeout".
            return code.ToString();
        }

        /// <summary>
        /// Override == operator for ServerError
        /// For internal use
        /// </summary>
        /// <param name="left">Left operand</param>
        /// <param name="right">Right operand</param>
        /// <returns>equality</returns>
        public static bool operator ==(ServerError left, ServerError right)
        {
            // Resolves to the static object.Equals(object, object): it returns true when both
            // sides are the same reference or both null, false when only one is null, and
            // otherwise calls left.Equals(right), so ServerError.Success == new
            // ServerError(Code.Success) is true.
            return Equals(left, right);
        }

        public static bool operator !=(ServerError left, ServerError right)
        {
            // Exact negation of ==, so it follows the same null and type rules.
            return !Equals(left, right);
        }
    }   
}
