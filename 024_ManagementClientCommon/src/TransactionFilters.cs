/*
 * Declares one parser type per transaction column, each tagged with its ElementProperties key
 * through InputParserType. The classes add no members, so their bases decide the parsing. Ids and
 * file counts go through the long base, sizes and savings through the float base, and times
 * through the date base. Duration uses the time span base, the image version its own base, and
 * type and status int-based display enums.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.TRANSACTION_ID)]
    public class TransactionIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_BASE_IMAGE_NAME)]
    public class TransactionBaseImageNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Uses ImageVersionInputParser, the same base as the base image and assignment version
    /// columns.
    /// </summary>
    [InputParserType(ElementProperties.TRANSACTION_BASE_IMAGE_VERSION)]
    public class TransactionBaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    /// <summary>
    /// The subtransaction start key is grouped with the transaction parsers and is parsed as a date
    /// like the transaction start and end.
    /// </summary>
    [InputParserType(ElementProperties.SUBTRANSACTION_START)]
    public class SubTransactionStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_START)]
    public class TransactionStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_END)]
    public class TransactionEndTimeInputParser : DateInputParser
    {
    }

    /// <summary>
    /// Duration goes through TimeSpanInputParser rather than a numeric base.
    /// </summary>
    [InputParserType(ElementProperties.TRANSACTION_DURATION)]
    public class TransactionDurationInputParser : TimeSpanInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_CVD_NAME)]
    public class TransactionCvdNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_TYPE)]
    public class TransactionTypeInputParser : DisplayIntEnumInputParser<TransactionTypeStringEnum>
    {
    }

     /// <summary>
     /// Status is parsed against TransactionStatusStringEnum with the int-based display enum
     /// parser, as type is above.
     /// </summary>
     [InputParserType(ElementProperties.TRANSACTION_STATUS)]
    public class TransactionStatusInputParser : DisplayIntEnumInputParser<TransactionStatusStringEnum>
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_CVD_ID)]
    public class TransactionCvdIdInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// File counts before and after dedup both use the long base.
    /// </summary>
    [InputParserType(ElementProperties.TRANSACTION_TOTAL_FILE_COUNT)]
    public class TransactionTotalFileCountInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT)]
    public class TransactionPostDedupFileCountInputParser : NumericLongInputParser
    {
    }


    /// <summary>
    /// All transfer and data size columns from here down, savings included, go through the float
    /// base rather than the long base used for counts.
    /// </summary>
    [InputParserType(ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE)]
    public class TransactionPostDedupDataSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE)]
    public class TransactionPreLzTransferSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_ACTUAL_SIZE)]
    public class TransactionActualSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE)]
    public class TransactionBranchReflectorTransferSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_TOTAL_SIZE)]
    public class TransactionSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.TRANSACTION_SAVINGS)]
    public class TransactionSavingInputParser : NumericFloatInputParser
    {
    }

    #endregion
}
