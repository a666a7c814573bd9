using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages assignments by base image name and version in the order of the filter it serves.
    /// </summary>
    public class AssignmentBaseImagePageGetter : QueryPageGetter
    {
        public AssignmentBaseImagePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
