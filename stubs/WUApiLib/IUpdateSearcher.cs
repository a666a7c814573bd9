// Stand-in for WUApiLib.IUpdateSearcher (see UpdateSession).
namespace WUApiLib
{
    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        bool CanAutomaticallyUpgradeService { get; set; }
        ISearchResult Search(string criteria);
    }
}
