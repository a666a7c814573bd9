/*
 * Wraps monitor-style Wait and PulseAll calls on a lock object.
 */
namespace Ralsalia.Common.DataStructures
{
    public interface IMonitorUtils
    {
        void Wait(object obj);
        void PulseAll(object obj);
    }
}
