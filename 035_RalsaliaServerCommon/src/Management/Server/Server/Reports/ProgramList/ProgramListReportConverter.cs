/*
 * Passes a report through unchanged: Convert ignores the requested format and copies the remaining
 * bytes of the input stream to the output.
 */
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    public class ProgramListReportConverter : IReportConverter
    {
        public void Convert(Stream inputStream, Stream outputStream, ReportFormat format)
        {
            CopyStream(inputStream, outputStream);
        }

        /// <summary>
        /// Reads up to 32768 bytes at a time from the current position and writes exactly the count
        /// read, stopping when Read returns zero or less. Neither stream is flushed, rewound or
        /// closed here.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            var buffer = new byte[32768];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;

                output.Write(buffer, 0, read);
            }
        }
    }
}
