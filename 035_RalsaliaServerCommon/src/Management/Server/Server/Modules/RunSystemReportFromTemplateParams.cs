using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// A system report built from a report template.
    /// </summary>
    public class RunSystemReportFromTemplateParams : IRunReportParams
    {
        public RunSystemReportFromTemplateParams(string name, string user, string creationDate, Guid templateGuid)
        {
            Name = name;
            User = user;
            CreationDate = creationDate;
            TemplateGuid = templateGuid;
        }

        public string Name { get; private set; }

        public string User { get; private set; }

        public string CreationDate { get; private set; }

        public Guid TemplateGuid { get; private set; }

        public ReportType ReportType
        {
            get { return ReportType.SystemTemplateReport; }
        }
    }
}
