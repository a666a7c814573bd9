using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages assignments in the order of the filter it serves.
    /// </summary>
    public class AssignmentPageGetter : QueryPageGetter
    {
        public AssignmentPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
