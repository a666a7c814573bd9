/*
 * Parameterless void hook for the start of layer recording.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IOnPreLayerRecording
    {
        void OnPreLayerRecording();
    }
}
