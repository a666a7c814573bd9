/*
 * Sysreport handling: responds to collect requests, runs the collection, and receives the upload's
 * ServerError status.
 */
using Ralsalia.Agent;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Common
{
    public interface ISysreportOperation
    {
        void OnCollectSysreport(object sender, CollectSysreportArgs args);
        void OnSysreportUploadComplete(ServerError status);
        void CollectSysreportAction();
    }
}
