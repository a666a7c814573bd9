/*
 * Declares the filter handlers for transaction columns, binding each ElementProperties code to a
 * base handler that suits the value. Ids, counts, version numbers and savings use integers. The
 * data sizes use floats, and the start and end times, including the subtransaction start, use
 * dates. Duration uses a time span, and type and status use single-argument display enums. The
 * base image version is the one column with its own ImageVersionControlHandler base. Each class
 * names its code in both the attribute and FieldCode, and the two match throughout.
 */
namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.TRANSACTION_ID)]
    public class TransactionIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_ID; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_BASE_IMAGE_NAME)]
    public class TransactionBaseImageNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_BASE_IMAGE_NAME; } }
    }

    /// <summary>
    /// The base image version is the only column here with ImageVersionControlHandler, while the
    /// base image name just above is a plain string column.
    /// </summary>
    [ColumnFilterType(ElementProperties.TRANSACTION_BASE_IMAGE_VERSION)]
    public class TransactionBaseImageVersionControlHandler : ImageVersionControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_BASE_IMAGE_VERSION; } }
    }

    /// <summary>
    /// The subtransaction start carries a SUBTRANSACTION code but is declared with the transaction
    /// time columns and shares their date handler.
    /// </summary>
    [ColumnFilterType(ElementProperties.SUBTRANSACTION_START)]
    public class SubTransactionStartTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SUBTRANSACTION_START; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_START)]
    public class TransactionStartTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_START; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_END)]
    public class TransactionEndTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_END; } }
    }

    /// <summary>
    /// Major and minor versions are separate integer columns, filtered independently of the
    /// combined base image version handler above.
    /// </summary>
    [ColumnFilterType(ElementProperties.TRANSACTION_MAJOR_VERSION)]
    public class TransactionMajorVersionControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_MAJOR_VERSION; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_MINOR_VERSION)]
    public class TransactionMinorVersionControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_MINOR_VERSION; } }
    }

    /// <summary>
    /// Duration uses TimeSpanControlHandler, the same base as server uptime.
    /// </summary>
    [ColumnFilterType(ElementProperties.TRANSACTION_DURATION)]
    public class TransactionDurationControlHandler : TimeSpanControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_DURATION; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_CVD_NAME)]
    public class TransactionCvdNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_CVD_NAME; } }
    }

    /// <summary>
    /// Type and status take the single-argument display-enum handler, so each names only its string
    /// display enum and no separate value type.
    /// </summary>
    [ColumnFilterType(ElementProperties.TRANSACTION_TYPE)]
    public class TransactionTypeControlHandler : DisplayIntEnumControlHandler<TransactionTypeStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_TYPE; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_STATUS)]
    public class TransactionStatusControlHandler : DisplayIntEnumControlHandler<TransactionStatusStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_STATUS; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_CVD_ID)]
    public class TransactionCvdIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_CVD_ID; } }
    }

    /// <summary>
    /// File counts, both total and after deduplication, are integer columns, while the size columns
    /// that follow all use the float handler.
    /// </summary>
    [ColumnFilterType(ElementProperties.TRANSACTION_TOTAL_FILE_COUNT)]
    public class TransactionTotalFileCountControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_TOTAL_FILE_COUNT; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT)]
    public class TransactionPostDedupFileCountControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE)]
    public class TransactionPostDedupDataSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE)]
    public class TransactionPreLzTransferSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE; } }        
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_ACTUAL_SIZE)]
    public class TransactionActualSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_ACTUAL_SIZE; } }
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE)]
    public class TransactionBranchReflectorTransferSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE; } }    
    }

    [ColumnFilterType(ElementProperties.TRANSACTION_TOTAL_SIZE)]
    public class TransactionSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_TOTAL_SIZE; } }
    }

    /// <summary>
    /// Savings are filtered as an integer, unlike the float size columns before it.
    /// </summary>
    [ColumnFilterType(ElementProperties.TRANSACTION_SAVINGS)]
    public class TransactionSavingControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TRANSACTION_SAVINGS; } }
    }
}
