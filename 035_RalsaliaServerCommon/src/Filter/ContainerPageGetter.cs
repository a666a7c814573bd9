namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages devices in the order of the filter it serves.
    /// </summary>
    public class ContainerPageGetter : QueryPageGetter
    {
        public ContainerPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
