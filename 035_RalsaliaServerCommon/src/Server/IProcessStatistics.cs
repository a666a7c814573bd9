/*
 * Reports the process uptime as a whole number of seconds.
 */
namespace Ralsalia.Server.Common.Server
{
    public interface IProcessStatistics
    {
        long GetProcessUpTimeInSeconds();
    }
}
