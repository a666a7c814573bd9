/*
 * Pairs each layer group column with a handler class that has no members of its own. The attribute
 * names the column, and the base class alone decides which shared behavior that column gets:
 * numeric, string, boolean or image version. Changing a column's handling means changing its base
 * class here, and a change to a base class affects every column below that derives from it.
 */
using Ralsalia.Common.Filter;

namespace Ralsalia.Common.Filter
{
	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_ID)]
	public class LayerGroupIdSupportedActionsHandler : NumericSupportedActionsHandler
	{
	}

	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_NAME)]
	public class LayerGroupNameSupportedActionsHandler : StringSupportedActionsHandler
	{
	}

	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_DESCRIPION)]
	public class LayerGroupDescriptionSupportedActionsHandler : StringSupportedActionsHandler
	{
	}

	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_OBSOLETE)]
	public class LayerGroupObsoleteSupportedActionsHandler : BoolSupportedActionsHandler
	{
	}

	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_BASELAYER)]
	public class LayerGroupBaseLayerSupportedActionsHandler : StringSupportedActionsHandler
	{
	}

	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_APPLAYER)]
	public class LayerGroupAppLayersSupportedActionsHandler : StringSupportedActionsHandler
	{
	}

	/// <summary>
	/// Both layer version columns use the image version base rather than the string base used by
	/// the layer name columns.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_BASELAYER_VERSION)]
	public class LayerGroupBaseLayerVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler
	{
	}

	[ColumnSupportedActionsType(ElementProperties.LAYERGROUP_APPLAYER_VERSION)]
	public class LayerGroupAppLayerVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler
	{
	}
}
