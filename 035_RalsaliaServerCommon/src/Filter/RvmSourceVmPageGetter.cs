namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages source virtual machines in the order of the filter it serves.
    /// </summary>
    public class RvmSourceVmPageGetter : QueryPageGetter
    {
        public RvmSourceVmPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
