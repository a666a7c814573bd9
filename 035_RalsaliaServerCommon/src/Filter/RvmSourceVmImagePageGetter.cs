namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages source virtual machine images in the order of the filter it serves.
    /// </summary>
    public class RvmSourceVmImagePageGetter : QueryPageGetter
    {
        public RvmSourceVmImagePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
