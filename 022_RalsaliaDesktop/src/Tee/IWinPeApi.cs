/*
 * Two WinPE calls that return int codes, with the page file size given in megabytes.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IWinPeApi
    {
        int RestartWinPe();
        int CreatePageFile(string path, int sizeInMB);
    }
}
