/*
 * Describes one value filter: a read-only operator, a target field and an untyped value.
 */
using Ralsalia.Common.Filter;

namespace Web.Management.MirageApi.Query
{
    public interface IQueryValueFilter
    {
        QueryFilterOperator Operator { get; }
        FilterField Field { get; set; }
        object Value { get; set; }
    }
}
