using Management.ClientCommon.ExtControls;
using System.Windows.Forms;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Proxies;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;
using Management.ClientCommon.Resources;
using Management.ClientCommon.DetailsViews;
using Ralsalia.Common.Security;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Collection ids are int, and the CVD and assignment counts are long.
    /// </summary>
    [InputParserType(ElementProperties.CollectionIdInputParser)]
    public class CollectionIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.CollectionNameInputParser)]
    public class CollectionNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The stored filter is compared as plain text and is not parsed as a filter itself.
    /// </summary>
    [InputParserType(ElementProperties.CollectionFilterInputParser)]
    public class CollectionFilterInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CollectionDescriptionInputParser)]
    public class CollectionDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.CollectionCvdNumberInputParser)]
    public class CollectionCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.CollectionAssignmentNumberInputParser)]
    public class CollectionAssignmentNumberInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// The collection type is matched through its display enum mapped to int values.
    /// </summary>
    [InputParserType(ElementProperties.CollectionTypeInputParser)]
    public class CollectionTypeInputParser : DisplayIntEnumInputParser<CollectionTypeStringEnum>
    {
    }

    #endregion
}
