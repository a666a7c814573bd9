/*
 * CvdIds is both readable and writable, so the step can consume the id list and replace it;
 * reports go to ReportsStore under ReportsUsername.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity
{
    public interface IScheduleCvdIntegrityStepEnvironment : IStepServerCommonEnvironment
    {
        IReportsStore ReportsStore { get; }
        string ReportsUsername { get; }

        /// <summary>
        /// Builds a report name from a CVD name and a user name.
        /// </summary>
        string GenerateReportName(string cvdName, string userName);

        IList<PvdId> CvdIds { get; set; }
    }
}
