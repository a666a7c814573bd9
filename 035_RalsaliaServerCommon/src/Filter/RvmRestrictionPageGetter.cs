namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages virtual machine restrictions in the order of the filter it serves.
    /// </summary>
    public class RvmRestrictionPageGetter : QueryPageGetter
    {
        public RvmRestrictionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
