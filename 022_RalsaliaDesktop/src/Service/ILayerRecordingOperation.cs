/*
 * Declares parameterless actions for before and after layer recording, and for resuming it.
 */
namespace Ralsalia.Desktop.Service
{
    public interface ILayerRecordingOperation
    {
        void PreLayerRecordingAction();
        void PostLayerRecordingAction();
        void ResumeRecordingAction();
    }
}
