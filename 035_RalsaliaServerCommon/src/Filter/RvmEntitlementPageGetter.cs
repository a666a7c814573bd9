namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages virtual machine entitlements in the order of the filter it serves.
    /// </summary>
    public class RvmEntitlementPageGetter : QueryPageGetter
    {
        public RvmEntitlementPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
