/*
 * Records one transaction or diff run for a PVD: its times, type, status code, machine version,
 * file and byte counts, and the base image, data transaction and server it relates to. Ids, type
 * and status are held as plain numbers and wrapped in PvdId, TransactionType and ServerError
 * values on each read. The constructor taking a machine version leaves the base image null, and
 * the one taking a base image sets both version parts to 0; both start the status at InProgress.
 * Equality and hashing compare most fields but not the PVD name, post-dedup file count, data
 * transaction or server object.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a transaction. It contains information about the status of a transaction executed in the
    /// server.
    /// </summary>
    public class SubTransaction {
        private long id;
        private long pvdId;
        private string pvdName;
        private DateTime startTime;
        /// <summary>
        /// Neither constructor sets this, so it stays null until assigned through
        /// TransferStartTime.
        /// </summary>
        private DateTime? transferStartTime;
        private DateTime? endTime;
        private int trnType;
        private BaseImage baseImage;
        /// <summary>
        /// Holds a ServerError code as an int; the Status property converts it in both directions.
        /// </summary>
        private int trnStatus;
        private int majorVersion;
        private int minorVersion;
        private long totalFileCount;
        private long postDedupFileCount;
        private long totalDataSize;
        private long postDedupDataSize;
        private long preLzTransferSize;
        private long actualTransferSize;
        private DataTransaction dataTransaction;
        /// <summary>
        /// serverId and server are set independently; GetServerName prefers the server object and
        /// falls back to the id.
        /// </summary>
        private int? serverId;
        private ServerNode server;

        /// <summary>
        /// Leaves every field at its default: Status holds code 0 rather than InProgress,
        /// and StartTime is DateTime.MinValue.
        /// </summary>
        public SubTransaction() {
        }

        /// <summary>
        /// Constructor for transactions.
        /// </summary>
        public SubTransaction(PvdId pvdId, string pvdName, DateTime startTime, DateTime endTime, TransactionType type,
                              ImageVersion machineVersion) {
            // Only the numeric Id of the PvdId is kept; the PvdId property wraps it in a new PvdId
            // on each read.
            this.pvdId = pvdId.Id;
            this.pvdName = pvdName;
            this.startTime = startTime;
            // The non-nullable argument fills a nullable field, so EndTime is never null right
            // after either constructor.
            this.endTime = endTime;
            this.trnType = (int)type;
            // With no base image, GetBaseImageIdentifier returns an empty string for this
            // transaction.
            this.baseImage = null;
            // The version is split into two ints, which GetMachineVersion joins again.
            this.majorVersion = machineVersion.Major;
            this.minorVersion = machineVersion.Minor;
            // Set through the property, so only the InProgress code itself is stored.
            this.Status = new Ralsalia.Common.ServerError(Ralsalia.Common.ServerError.Code.InProgress);
        }

        /// <summary>
        /// Constructor for diffs.
        /// </summary>
        /// <param name="pvdId"></param>
        /// <param name="pvdName"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="type"></param>
        /// <param name="baseImage"></param>
        public SubTransaction(PvdId pvdId, string pvdName, DateTime startTime, DateTime endTime, TransactionType type,
                              BaseImage baseImage) {
            // Same field setup as the version constructor except for the base image and version
            // below.
            this.pvdId = pvdId.Id;
            this.pvdName = pvdName;
            this.startTime = startTime;
            this.endTime = endTime;
            this.trnType = (int)type;
            this.baseImage = baseImage;
            // Diffs carry no machine version, so GetMachineVersion returns major 0, minor 0.
            this.majorVersion = 0;
            this.minorVersion = 0;
            this.Status = new Ralsalia.Common.ServerError(Ralsalia.Common.ServerError.Code.InProgress);
        }

        /// <summary>
        /// Neither constructor sets the data transaction, and it plays no part in equality.
        /// </summary>
        public virtual DataTransaction DataTransaction {
            get {
                return dataTransaction;
            }
            set {
                this.dataTransaction = value;
            }
        }

        /// <summary>
        /// The name of the PVD.
        /// </summary>
        public virtual string PvdName {
            get {
                return pvdName;
            }
            set {
                this.pvdName = value;
            }
        }

        public virtual int MinorVersion {
            get {
                return minorVersion;
            }
            set {
                this.minorVersion = value;
            }
        }

        public virtual int MajorVersion {
            get {
                return majorVersion;
            }
            set {
                this.majorVersion = value;
            }
        }

        public virtual BaseImage BaseImage {
            get {
                return baseImage;
            }
            set {
                this.baseImage = value;
            }
        }

        public virtual TransactionType TransactionType {
            get {
                // The cast does no range check; an unknown stored number comes back unchanged.
                return (TransactionType)trnType;
            }
            set {
                trnType = (int)value;
            }
        }

        public virtual DateTime StartTime {
            get {
                return startTime;
            }
            set {
                startTime = value;
            }
        }

        public virtual DateTime? TransferStartTime {
            get {
                return transferStartTime;
            }
            set {
                transferStartTime = value;
            }
        }

        public virtual DateTime? EndTime {
            get {
                return endTime;
            }
            set {
                endTime = value;
            }
        }

        public virtual PvdId PvdId {
            get {
                return new PvdId(pvdId);
            }
            set {
                pvdId = value.Id;
            }
        }

        public virtual Ralsalia.Common.ServerError Status {
            get {
                // Each read builds a new ServerError from the stored code, and a write keeps only
                // the ErrorCode of the value given.
                return new Ralsalia.Common.ServerError((Ralsalia.Common.ServerError.Code)trnStatus);
            }
            set {
                trnStatus = (int)value.ErrorCode;
            }
        }

        /// <summary>
        /// Unique id of a transaction or a diff. This id is also used to request job cancellation for dedup ,
        /// upload or download
        /// </summary>
        public virtual long Id {
            get {
                return id;
            }
            set {
                id = value;
            }
        }

        /// <summary>
        /// Total number of files for which a diff is requested.
        /// </summary>
        public virtual long TotalFileCount {
            get {
                return this.totalFileCount;
            }
            set {
                this.totalFileCount = value;
            }
        }

        /// <summary>
        /// Number of files that have not beed dedduped.
        /// </summary>
        public virtual long PostDedupFileCount {
            // postDedupFileCount is the only count left out of Equals and GetHashCode, so changing
            // it never changes equality.
            get {
                return this.postDedupFileCount;
            }
            set {
                this.postDedupFileCount = value;
            }
        }

        /// <summary>
        /// Total size in bytes of data under diff.
        /// </summary>
        public virtual long TotalDataSize {
            get {
                return this.totalDataSize;
            }
            set {
                this.totalDataSize = value;
            }
        }

        /// <summary>
        /// Size in bytes of data that is not dedupped.
        /// </summary>
        public virtual long PostDedupDataSize {
            get {
                return this.postDedupDataSize;
            }
            set {
                this.postDedupDataSize = value;
            }
        }

        /// <summary>
        /// Total size in bytes of 'un-dedupped' data that gets sent to the client.
        /// </summary>
        public virtual long PreLzTransferSize {
            get {
                return this.preLzTransferSize;
            }
            set {
                this.preLzTransferSize = value;
            }
        }

        /// <summary>
        /// Actual size in bytes of post-compressed data being transfered.
        /// </summary>
        public virtual long ActualTransferSize {
            get {
                return this.actualTransferSize;
            }
            set {
                this.actualTransferSize = value;
            }
        }

        public virtual int? ServerId {
            get {
                return serverId;
            }
            set {
                serverId = value;
            }
        }

        public virtual ServerNode Server {
            get {
                return server;
            }
            set {
                server = value;
            }
        }

        /// <summary>
        /// Rebuilds the version from the two stored ints on every call.
        /// </summary>
        public virtual ImageVersion GetMachineVersion() {
            return new ImageVersion(majorVersion, minorVersion);
        }

        /// <summary>
        /// Returns an empty string when no base image is attached; otherwise the text comes from
        /// the base image's identifier through its Format method.
        /// </summary>
        public virtual String GetBaseImageIdentifier() {
            if (baseImage == null)
                return "";
            return baseImage.GetImageIdentifier().Format();
        }

        public virtual String GetServerName() {
            // With no server object the id is used instead: serverId 7 gives "7", and no id at all
            // gives an empty string.
            if (server == null) {
                if (serverId == null)
                    return "";
                return serverId.ToString();
            }
            // When a server object is present its Server text wins, even if serverId holds a
            // different value.
            return server.Server;
        }

        public override string ToString() {
            // Type and status are printed as their raw numbers rather than names, and a null end
            // time prints as empty text.
            return string.Format("[CVD={0},server={1},start={2},end={3},type={4},version={5},BI={6},status={7},files={8},data={9},transfer={10}]",
                                this.PvdId, GetServerName(), this.startTime, this.endTime, this.trnType, GetMachineVersion(), GetBaseImageIdentifier(),
                                this.trnStatus, this.totalFileCount, this.totalDataSize, this.actualTransferSize);
        }

        public bool Equals(SubTransaction other) {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Nullable and reference fields go through static object.Equals, so two nulls match;
            // baseImage equality is decided by BaseImage's own Equals.
            return other.id == id && other.pvdId == pvdId && Equals(other.serverId, serverId) &&
                   other.startTime.Equals(startTime) && Equals(other.transferStartTime, transferStartTime) &&
                   Equals(other.endTime, endTime) && other.trnType == trnType && Equals(other.baseImage, baseImage) &&
                   other.trnStatus == trnStatus && other.majorVersion == majorVersion &&
                   other.minorVersion == minorVersion && other.totalFileCount == totalFileCount &&
                   other.totalDataSize == totalDataSize && other.postDedupDataSize == postDedupDataSize &&
                   other.preLzTransferSize == preLzTransferSize && other.actualTransferSize == actualTransferSize;
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact type test keeps a subclass from comparing equal to a SubTransaction.
            if (obj.GetType() != typeof(SubTransaction))
                return false;
            return Equals((SubTransaction)obj);
        }

        /// <summary>
        /// unchecked lets multiplying by 397 wrap instead of throwing; each field is folded in the
        /// same order Equals checks them, so equal objects hash alike.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                // long values fold their upper and lower halves into one int through GetHashCode.
                int result = id.GetHashCode();
                result = (result * 397) ^ pvdId.GetHashCode();
                // A null serverId hashes to 0, matching the explicit 0 used for the other nullable
                // fields below.
                result = (result * 397) ^ serverId.GetHashCode();
                result = (result * 397) ^ startTime.GetHashCode();
                result = (result * 397) ^ (transferStartTime.HasValue ? transferStartTime.Value.GetHashCode() : 0);
                result = (result * 397) ^ (endTime.HasValue ? endTime.Value.GetHashCode() : 0);
                result = (result * 397) ^ trnType;
                // A null base image adds 0; otherwise BaseImage's own GetHashCode is used, in line
                // with its use in Equals.
                result = (result * 397) ^ (baseImage != null ? baseImage.GetHashCode() : 0);
                result = (result * 397) ^ trnStatus;
                result = (result * 397) ^ majorVersion;
                result = (result * 397) ^ minorVersion;
                result = (result * 397) ^ totalFileCount.GetHashCode();
                result = (result * 397) ^ totalDataSize.GetHashCode();
                result = (result * 397) ^ postDedupDataSize.GetHashCode();
                result = (result * 397) ^ preLzTransferSize.GetHashCode();
                result = (result * 397) ^ actualTransferSize.GetHashCode();
                return result;
            }
        }
    }
}
