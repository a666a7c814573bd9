using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.Streaming;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// The transaction id is long-valued, so it gets the long parser.
    /// </summary>
    [InputParserType(ElementProperties.TransactionIdInputParser)]
    public class TransactionIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionBaseImageNameInputParser)]
    public class TransactionBaseImageNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Image versions use their own parser, shared with the base image and assignment lists.
    /// Changing that parser changes all three.
    /// </summary>
    [InputParserType(ElementProperties.TransactionBaseImageVersionInputParser)]
    public class TransactionBaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    /// <summary>
    /// The sub-transaction start time uses the same date rules as the other transaction times.
    /// </summary>
    [InputParserType(ElementProperties.SubTransactionStartTimeInputParser)]
    public class SubTransactionStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionStartTimeInputParser)]
    public class TransactionStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionEndTimeInputParser)]
    public class TransactionEndTimeInputParser : DateInputParser
    {
    }

    /// <summary>
    /// The duration is read as a time span, unlike the start and end columns, which are dates.
    /// </summary>
    [InputParserType(ElementProperties.TransactionDurationInputParser)]
    public class TransactionDurationInputParser : TimeSpanInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionCvdNameInputParser)]
    public class TransactionCvdNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Both the type and the status are matched through display enums mapped to int values.
    /// </summary>
    [InputParserType(ElementProperties.TransactionTypeInputParser)]
    public class TransactionTypeInputParser : DisplayIntEnumInputParser<TransactionTypeStringEnum>
    {
    }

     [InputParserType(ElementProperties.TransactionStatusInputParser)]
    public class TransactionStatusInputParser : DisplayIntEnumInputParser<TransactionStatusStringEnum>
    {
    }

    [InputParserType(ElementProperties.TransactionCvdIdInputParser)]
    public class TransactionCvdIdInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// File counts are whole numbers held as long.
    /// </summary>
    [InputParserType(ElementProperties.TransactionTotalFileCountInputParser)]
    public class TransactionTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionPostDedupFileCountInputParser)]
    public class TransactionPostDedupFileCountInputParser : NumericLongInputParser
    {
    }


    /// <summary>
    /// Size and saving columns use float parsing, so fractional values are accepted here but not by
    /// the count parsers.
    /// </summary>
    [InputParserType(ElementProperties.TransactionPostDedupDataSizeInputParser)]
    public class TransactionPostDedupDataSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionPreLzTransferSizeInputParser)]
    public class TransactionPreLzTransferSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionActualSizeInputParser)]
    public class TransactionActualSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionBranchReflectorTransferSizeInputParser)]
    public class TransactionBranchReflectorTransferSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionSizeInputParser)]
    public class TransactionSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TransactionSavingInputParser)]
    public class TransactionSavingInputParser : NumericFloatInputParser
    {
    }

    #endregion
}
