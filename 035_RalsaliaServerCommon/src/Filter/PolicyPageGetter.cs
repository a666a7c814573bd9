namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages policies in the order of the filter it serves.
    /// </summary>
    public class PolicyPageGetter : QueryPageGetter
    {
        public PolicyPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
