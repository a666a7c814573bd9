/*
 * Reports a server total, a count of servers up and a DashBoardInfo snapshot, and runs as an
 * IRecursiveTask that callers must dispose.
 */
using System;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IDashboardAgent : IRecursiveTask, IDisposable
    {
        int TotalServers();
        int ServersUp();

        DashBoardInfo GetData();
    }
}
