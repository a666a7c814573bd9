using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages tasks in the order of the filter it serves.
    /// </summary>
    public class TaskInfoPageGetter : QueryPageGetter
    {
        public TaskInfoPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
