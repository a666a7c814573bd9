namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages directory users and groups in the order of the filter it serves.
    /// </summary>
    public class ADUsersAndGroupsPageGetter : QueryPageGetter
    {
        public ADUsersAndGroupsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
