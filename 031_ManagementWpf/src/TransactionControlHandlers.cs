namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.TransactionId)]
    public class TransactionIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionId; } }
    }

    [ColumnFilterType(ElementProperties.TransactionBaseImageName)]
    public class TransactionBaseImageNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionBaseImageName; } }
    }

    /// <summary>
    /// The base image version has its own version editor rather than the text editor. It is the
    /// only column in these files that uses it.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionBaseImageVersion)]
    public class TransactionBaseImageVersionControlHandler : ImageVersionControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionBaseImageVersion; } }
    }

    /// <summary>
    /// The class name says SubTransaction, but the column it handles is TransactionStepStartDate.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionStepStartDate)]
    public class SubTransactionStartTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionStepStartDate; } }
    }

    [ColumnFilterType(ElementProperties.TransactionStartTime)]
    public class TransactionStartTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionStartTime; } }
    }

    [ColumnFilterType(ElementProperties.TransactionEndTime)]
    public class TransactionEndTimeControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionEndTime; } }
    }

    /// <summary>
    /// Major and minor version parts are filtered as separate whole numbers, unlike the combined
    /// image version above.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionCvdVersionMajorVersion)]
    public class TransactionMajorVersionControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionCvdVersionMajorVersion; } }
    }

    [ColumnFilterType(ElementProperties.TransactionCvdVersionMinorVersion)]
    public class TransactionMinorVersionControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionCvdVersionMinorVersion; } }
    }

    /// <summary>
    /// Duration is edited as a time span, not a date. Filter values mean elapsed time rather than a
    /// point in time.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionDurationtime)]
    public class TransactionDurationControlHandler : TimeSpanControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionDurationtime; } }
    }

    [ColumnFilterType(ElementProperties.TransactionCvdName)]
    public class TransactionCvdNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionCvdName; } }
    }

    /// <summary>
    /// Type and status use the single-argument display enum, so their values are handled as plain
    /// integers.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionType)]
    public class TransactionTypeControlHandler : DisplayIntEnumControlHandler<TransactionTypeStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionType; } }
    }

    [ColumnFilterType(ElementProperties.TransactionStatus)]
    public class TransactionStatusControlHandler : DisplayIntEnumControlHandler<TransactionStatusStringEnum>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionStatus; } }
    }

    [ColumnFilterType(ElementProperties.TransactionCvdId)]
    public class TransactionCvdIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionCvdId; } }
    }

    /// <summary>
    /// File counts take whole numbers.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionTotalFileCount)]
    public class TransactionTotalFileCountControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionTotalFileCount; } }
    }

    [ColumnFilterType(ElementProperties.TransactionPostDedupFileCount)]
    public class TransactionPostDedupFileCountControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionPostDedupFileCount; } }
    }

    /// <summary>
    /// Data and transfer sizes use the decimal editor, even though file counts beside them use
    /// whole numbers.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionPostDedupDataSize)]
    public class TransactionPostDedupDataSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionPostDedupDataSize; } }
    }

    [ColumnFilterType(ElementProperties.TransactionPreLzTransferSize)]
    public class TransactionPreLzTransferSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionPreLzTransferSize; } }        
    }

    [ColumnFilterType(ElementProperties.TransactionActualSize)]
    public class TransactionActualSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionActualSize; } }
    }

    [ColumnFilterType(ElementProperties.TransactionBranchReflectorTransferSize)]
    public class TransactionBranchReflectorTransferSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionBranchReflectorTransferSize; } }    
    }

    [ColumnFilterType(ElementProperties.TransactionSize)]
    public class TransactionSizeControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionSize; } }
    }

    /// <summary>
    /// Saving uses the whole-number editor, unlike the size columns, so fractional values are not
    /// accepted here.
    /// </summary>
    [ColumnFilterType(ElementProperties.TransactionSaving)]
    public class TransactionSavingControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.TransactionSaving; } }
    }
}
