using Ralsalia.Common;

namespace Management.ClientCommon
{
    /// <summary>
    /// Layer group ids are 32-bit ints, unlike the long ids of most other items.
    /// </summary>
    [InputParserType(ElementProperties.LayerGroupId)]
    public class LayerGroupIdInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.LayerGroupName)]
    public class LayerGroupNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.LayerGroupDescription)]
    public class LayerGroupDescriptionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.LayerGroupBaseLayer)]
    public class LayerGroupBaseLayerInputParser : StringInputParser { }

    /// <summary>
    /// App layers are one string property, not parsed as a list.
    /// </summary>
    [InputParserType(ElementProperties.LayerGroupAppLayers)]
    public class LayerGroupAppLayersInputParser : StringInputParser { }

    /// <summary>
    /// Both layer versions go through the image version parser, so their formatting changes
    /// together.
    /// </summary>
    [InputParserType(ElementProperties.LayerGroupBaseLayerVersion)]
    public class LayerGroupBaseLayerVersionInputParser : ImageVersionInputParser { }

    [InputParserType(ElementProperties.LayerGroupAppLayerVersion)]
    public class LayerGroupAppLayerVersionInputParser : ImageVersionInputParser { }
}
