using System;
using System.IO;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Reports
{
    /// <summary>
    /// Converts input report in xml to report type. 
    /// </summary>
    public interface IReportConverter
    {
        /// <summary>
        /// Output is written to a stream the caller supplies rather than returned, and format
        /// selects the output form.
        /// </summary>
        void Convert(Stream inputStream, Stream outputStream, ReportFormat format);
    }

    /// <summary>
    /// Reports the appropriate converter based on report type.
    /// </summary>
    public interface IReportConverterProvider
    {
        /// <summary>
        /// Gives one converter per ReportType.
        /// </summary>
        IReportConverter GetConverter(ReportType reportType);
    }
}
