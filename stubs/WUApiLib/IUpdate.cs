// Stand-in for WUApiLib.IUpdate and UpdateType (see UpdateSession).
namespace WUApiLib
{
    public interface IUpdate
    {
        string Title { get; }
        UpdateType Type { get; }
        bool IsDownloaded { get; }
    }

    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2
    }
}
