/*
 * Declares a forced characteristics update and two ways to stop: Stop and FailStop.
 */
namespace Ralsalia.Desktop.Service
{
    public interface INotifierThread
    {
        void ForceUpdateCharacteristics();
        void Stop();
        void FailStop();
    }
}
