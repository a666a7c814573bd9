using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A transaction as the administrator sees it: the aggregate of the sub-transactions (the
    /// single upload, download or diff runs) of one CVD operation. Sizes, counts and times are
    /// folded in from each sub-transaction as it is recorded.
    /// </summary>
    public class DataTransaction
    {
        private long id;
        private long pvdId;
        private string pvdName;
        private CvdNameWithOrdinal cvdName;
        private Pvd pvd;
        private DateTime startTime;
        private DateTime? endTime;
        private int trnType;
        private BaseImage baseImage;
        private int trnStatus;
        private int majorVersion;
        private int minorVersion;
        private long totalFileCount;
        private long postDedupFileCount;
        private long totalDataSize;
        private long postDedupDataSize;
        private long preLzTransferSize;
        private long actualTransferSize;
        private long reflectorActualTransferSize;
        private long transferDuration;
        private float? savingPercentage;

        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual TransactionId TransactionId
        {
            get { return new TransactionId(id); }
        }

        public virtual PvdId PvdId
        {
            get { return new PvdId(pvdId); }
            set { pvdId = value.Id; }
        }

        public virtual string PvdName
        {
            get { return pvdName; }
            set { pvdName = value; }
        }

        public virtual CvdNameWithOrdinal CvdNameWithOrdinal
        {
            get { return cvdName; }
            set { cvdName = value; }
        }

        /// <summary>
        /// The CVD, read only through the mapping (for filtering on its device's subnet).
        /// </summary>
        public virtual Pvd Pvd
        {
            get { return pvd; }
        }

        public virtual DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        /// <summary>
        /// Null while the transaction has not completed successfully.
        /// </summary>
        public virtual DateTime? EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public virtual TransactionType TransactionType
        {
            get { return (TransactionType) trnType; }
            set { trnType = (int) value; }
        }

        public virtual BaseImage BaseImage
        {
            get { return baseImage; }
            set { baseImage = value; }
        }

        public virtual ServerError Status
        {
            // As in SubTransaction, only the error code is stored.
            get { return new ServerError((ServerError.Code) trnStatus); }
            set { trnStatus = (int) value.ErrorCode; }
        }

        public virtual int MajorVersion
        {
            get { return majorVersion; }
            set { majorVersion = value; }
        }

        public virtual int MinorVersion
        {
            get { return minorVersion; }
            set { minorVersion = value; }
        }

        public virtual long TotalFileCount
        {
            get { return totalFileCount; }
            set { totalFileCount = value; }
        }

        public virtual long PostDedupFileCount
        {
            get { return postDedupFileCount; }
            set { postDedupFileCount = value; }
        }

        public virtual long TotalDataSize
        {
            get { return totalDataSize; }
            set { totalDataSize = value; }
        }

        public virtual long PostDedupDataSize
        {
            get { return postDedupDataSize; }
            set { postDedupDataSize = value; }
        }

        public virtual long PreLzTransferSize
        {
            get { return preLzTransferSize; }
            set { preLzTransferSize = value; }
        }

        public virtual long ActualTransferSize
        {
            get { return actualTransferSize; }
            set { actualTransferSize = value; }
        }

        /// <summary>
        /// What branch reflectors transferred for this transaction.
        /// </summary>
        public virtual long ReflectorActualTransferSize
        {
            get { return reflectorActualTransferSize; }
            set { reflectorActualTransferSize = value; }
        }

        /// <summary>
        /// Summed transfer time of the sub-transactions, in seconds.
        /// </summary>
        public virtual long TransferDuration
        {
            get { return transferDuration; }
            set { transferDuration = value; }
        }

        /// <summary>
        /// Null unless the transaction succeeded.
        /// </summary>
        public virtual float? SavingPercentage
        {
            get { return savingPercentage; }
            set { savingPercentage = value; }
        }

        public override string ToString()
        {
            return string.Format("[transaction-id={0},CVD={1},start={2},end={3},type={4},status={5}]", id, pvdId,
                                 startTime, endTime, trnType, trnStatus);
        }
    }
}
