namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages management nodes in the order of the filter it serves.
    /// </summary>
    public class CombinedMgmtNodePageGetter : QueryPageGetter
    {
        public CombinedMgmtNodePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
