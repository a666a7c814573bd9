/*
 * Hook that receives the snapshot's VSS error code as a uint.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IOnSnapshotTaken
    {
        void OnSnapshotTaken(uint vssError);
    }
}
