namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages base images in the order of the filter it serves.
    /// </summary>
    public class BaseImagePageGetter : QueryPageGetter
    {
        public BaseImagePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
