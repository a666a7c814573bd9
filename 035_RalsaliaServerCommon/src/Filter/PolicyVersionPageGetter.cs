namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages policies by version in the order of the filter it serves.
    /// </summary>
    public class PolicyVersionPageGetter : QueryPageGetter
    {
        public PolicyVersionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
