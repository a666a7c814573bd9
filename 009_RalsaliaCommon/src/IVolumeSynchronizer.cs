/*
 * Single operation that runs SyncSis for a serialized Volume.
 */
namespace Ralsalia.Common
{
    public interface IVolumeSynchronizer
    {
        void SyncSis(Common.SerializedObjects.Volume volume);
    }
}
