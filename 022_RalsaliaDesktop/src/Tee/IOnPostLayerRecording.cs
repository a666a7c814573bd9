/*
 * Parameterless void hook for the end of layer recording.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IOnPostLayerRecording
    {
        void OnPostLayerRecording();
    }
}
