using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The installed file count is a plain number on "pvdFileCount".
    /// </summary>
    [QueryFilterType(ElementProperties.PvdInstalledFileCount)]
    public class PvdFileCountQueryFilter : NumericQueryFilter
    {
        public PvdFileCountQueryFilter()
            : base("pvdFileCount", ElementProperties.PvdInstalledFileCount)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
