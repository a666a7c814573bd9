/*
 * Defines where a system report is sent (share or FTP), whether it comes from a desktop or a
 * server, and its type: Logs, Medium or Full.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum SysreportDestinationType
    {
        Share = 0,
        Ftp = 1
    }

    public enum SysreportSourceType
    {
        Desktop = 0,
        Server = 1
    }

    public enum SysreportType
    {
        Logs = 0,
        Medium = 1,
        Full = 2,
    }
}
