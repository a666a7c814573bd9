/*
 * Two shutdown kinds, 0 and 1, stored in a ulong.
 */
namespace Ralsalia.Desktop.Service
{
    public enum ShutdownType : ulong
    {
        NormalShutdown = 0,
        PreShutdown = 1
    }
}
