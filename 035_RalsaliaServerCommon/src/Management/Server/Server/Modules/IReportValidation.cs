/*
 * Contract that checks report server settings and returns a list of ValidationProblem entries.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IReportValidation
    {
        IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo);
    }
}
