namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages base images by version in the order of the filter it serves.
    /// </summary>
    public class BaseImageVersionPageGetter : QueryPageGetter
    {
        public BaseImageVersionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
