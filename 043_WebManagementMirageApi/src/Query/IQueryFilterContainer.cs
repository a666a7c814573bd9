/*
 * Implemented by types that carry a settable array of QueryFilter objects.
 */
namespace Web.Management.MirageApi.Query
{
    public interface IQueryFilterContainer
    {
        QueryFilter[] Filters { get; set; }
    }
}
