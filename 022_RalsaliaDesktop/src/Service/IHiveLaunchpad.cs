/*
 * Declares a per-item download callback that returns a logicalHiveToRevive string through an out
 * parameter, plus ClearState and an arrival check.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IHiveLaunchpad
    {
        void OnDownloadItemComplete(string stagingPath, out string logicalHiveToRevive);
        void ClearState();
        void VerifyAllHivesArrived();
    }
}
