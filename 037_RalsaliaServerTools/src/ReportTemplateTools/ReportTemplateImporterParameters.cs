/*
 * Holds the parsed template file path, defaulting to string.Empty so a missing option can be
 * detected.
 */
using Ralsalia.Common;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Tools.ReportTemplateTools
{
    public class ReportTemplateImporterParameters : ReportTemplate
    {
        public string ReportTemplateFile { get; set; }

        public ReportTemplateImporterParameters()
        {
            ReportTemplateFile = string.Empty;
        }

    }
}
