/*
 * Declares one parser per collection column, each linked to its ElementProperties key through
 * InputParserType. The classes add no members: ids use the int base, Cvd and assignment counts use
 * the long base, text columns use the string base and the type uses a display enum.
 */
using System.Windows.Forms;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.COLLECTION_ID)]
    public class CollectionIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.COLLECTION_NAME)]
    public class CollectionNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The collection's filter column is parsed as a plain string, with no further structure
    /// applied here.
    /// </summary>
    [InputParserType(ElementProperties.COLLECTION_FILTER)]
    public class CollectionFilterInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.COLLECTION_DESCRIPTION)]
    public class CollectionDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.COLLECTION_CVD_NUMBER)]
    public class CollectionCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.COLLECTION_ASSIGNMENT_NUMBER)]
    public class CollectionAssignmentNumberInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// The collection type is parsed against CollectionTypeStringEnum through the int-based display
    /// enum parser.
    /// </summary>
    [InputParserType(ElementProperties.COLLECTION_TYPE)]
    public class CollectionTypeInputParser : DisplayIntEnumInputParser<CollectionTypeStringEnum>
    {
    }

    #endregion
}
