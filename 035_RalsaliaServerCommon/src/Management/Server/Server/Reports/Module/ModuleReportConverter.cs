/*
 * Reads a ModuleReport serialized as XML from the input stream and writes it to the output stream
 * as HTML or CSV, depending on the requested format.
 */
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleReportConverter : IReportConverter
    {
        public void Convert(Stream inputStream, Stream outputStream, ReportFormat format)
        {
            var sr = new StreamReader(inputStream);
            var report = XmlUtils.XmlDeserializeObject<ModuleReport>(sr);
            var sw = new StreamWriter(outputStream);
            // Any other format builds nothing, and only the empty flush runs.
            switch (format)
            {
                case ReportFormat.Html:
                    new HtmlModuleReport2(report, sw).Build();
                    break;
                case ReportFormat.Csv:
                    new CsvModuleReport(report, sw).Build();
                    break;
            }
            // The writer buffers, so Flush pushes the text into outputStream. Neither reader nor
            // writer is disposed, which leaves both streams open for the caller.
            sw.Flush();
        }
    }
}
