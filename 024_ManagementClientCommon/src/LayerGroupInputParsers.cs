/*
 * Connects layer group properties to input parsers. The ID, names and description use numeric and
 * string bases, and the two layer versions use ImageVersionInputParser.
 */
using Ralsalia.Common;

namespace Management.ClientCommon
{
    /// <summary>
    /// The layer group ID derives from NumericIntInputParser, while every other ID parser in these
    /// files uses NumericLongInputParser.
    /// </summary>
    [InputParserType(ElementProperties.LAYERGROUP_ID)]
    public class LayerGroupIdInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.LAYERGROUP_NAME)]
    public class LayerGroupNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.LAYERGROUP_DESCRIPION)]
    public class LayerGroupDescriptionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.LAYERGROUP_BASELAYER)]
    public class LayerGroupBaseLayerInputParser : StringInputParser { }

    [InputParserType(ElementProperties.LAYERGROUP_APPLAYER)]
    public class LayerGroupAppLayersInputParser : StringInputParser { }

    /// <summary>
    /// Both version properties share ImageVersionInputParser, while the layer names above are plain
    /// strings.
    /// </summary>
    [InputParserType(ElementProperties.LAYERGROUP_BASELAYER_VERSION)]
    public class LayerGroupBaseLayerVersionInputParser : ImageVersionInputParser { }

    [InputParserType(ElementProperties.LAYERGROUP_APPLAYER_VERSION)]
    public class LayerGroupAppLayerVersionInputParser : ImageVersionInputParser { }
}
