/*
 * Declares registration and unregistration of IMinimalSet instances, plus Abort with a graceful
 * flag.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IMinimalSetPurveyor
    {
        void Register(IMinimalSet minimalSet);
        void UnRegister(IMinimalSet minimalSet);
        void Abort(bool graceful);
    }
}
