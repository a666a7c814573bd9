namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages devices by a value held in several columns in the order of the filter it serves.
    /// </summary>
    public class ContainerThreeFieldsPageGetter : QueryPageGetter
    {
        public ContainerThreeFieldsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
