using System.IO;
using Ralsalia.Common;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// Writes one server report. The reporters live beside the management reports, and the
    /// reporter provider and the reports store hand them on, so this stands in the namespace all of
    /// them see.
    /// </summary>
    public interface IReporter
    {
        /// <summary>
        /// The run parameters as the stored report's details show them.
        /// </summary>
        string GetReportParamDetails();

        /// <summary>
        /// Writes the report to the stream, reporting progress to the queue status.
        /// </summary>
        void CreateReport(Stream fileStream, IQueueStatus queueStatus);
    }
}
