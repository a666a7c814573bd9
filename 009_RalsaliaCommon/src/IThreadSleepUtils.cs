/*
 * Sleep for a given number of milliseconds, exposed as an interface.
 */
namespace Ralsalia.Common
{
    public interface IThreadSleepUtils
    {
        void Sleep(int millis);
    }
}
