using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages assignments by status and progress in the order of the filter it serves.
    /// </summary>
    public class AssignmentStatusPageGetter : QueryPageGetter
    {
        public AssignmentStatusPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
