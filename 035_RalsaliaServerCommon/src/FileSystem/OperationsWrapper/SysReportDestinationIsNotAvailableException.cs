/*
 * IOException subtype, carrying no message, raised by SysReportThrowingOnIoWrapper.
 */
using System.IO;

namespace Ralsalia.Server.Common.FileSystem.OperationsWrapper
{
    public class SysReportDestinationIsNotAvailableException : IOException
    {
    }
}
