/*
 * Marks a display-enum actions handler with no members of its own for the combined management node
 * status column.
 */
using Ralsalia.Common.Filter;

namespace Ralsalia.Common.Filter
{
    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_STATUS)]
    public class CombinedMgmtNodeStatusActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }
}
