/*
 * Declares a manifest molder and a download-image operation. Every member of both takes no
 * arguments and returns nothing, so outcomes reach callers only through side effects or
 * exceptions.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IDownloadImageManifestMolder
    {
        void MoldDownloadImageManifests();
        void MoldLiveAppDeliveryManifests();
        void FreeManifests();
    }

    public interface IDownloadImageOperation
    {
        void DayZeroWithBiAction();
        void DownloadImageAction();
        void ResumeDownloadImageAction();
        void FinishDownloadImageWarmup();
        void FinishDownloadImage();
    }
}
