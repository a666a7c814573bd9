/*
 * Turns deflate-compressed bytes into a UTF-8 text file on disk and asks the operating system to
 * open files or URIs. The HTML and CSV openers decompress the data into a file under the temp
 * directory through CreateFile, then pass that path to OpenUri. CreateFile logs a null input or a
 * non-fatal failure instead of throwing, so callers learn of these only from the log.
 */
using System;
using Management.ClientCommon;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Ralsalia.Management.ClientLogic
{
    public class FileServices : IFileServices
    {
        protected static readonly ILogger logger =
           LogFactory.GetLogger(typeof(FileServices));

        /// <summary>
        /// Appends a dot and the extension to the name from Path.GetTempFileName, so the shell
        /// picks the handler by extension, e.g. "html" gives a name ending ".tmp.html".
        /// </summary>
        private string CreateTempFile(byte[] data, string extension)
        {
            var fileName = Path.GetTempFileName() + '.' + extension;
            CreateFile(fileName, data);
            return fileName;
        }

        public void CreateFile(string fileName, byte[] data)
        {
            // With a null array the call ends after logging, and no file is created.
            if (data == null)
            {
                logger.Error("Received no data for report");
                return;
            }

            try
            {
                // unzip and write to file
                TextWriter writer = new StreamWriter(fileName, false, Encoding.UTF8);

                // The input is read as raw deflate data and copied line by line. Each line is
                // written with '\n', so CRLF line endings become LF and a final unterminated line
                // gains one.
                using (var fileReportsMemoryStream = new MemoryStream(data))
                using (var zipStream = new DeflateStream(fileReportsMemoryStream, CompressionMode.Decompress))
                using (var reader = new StreamReader(zipStream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.Write(line + '\n');
                    }
                }
                
                writer.Flush();
                writer.Close();
            }
            catch (Exception e)
            {
                // Exceptions that ExceptionUtils judges fatal propagate; all others are logged and
                // swallowed.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Error("Unable to report file", e);
            }
        }

        public void OpenUri(string uri)
        {
            Process.Start(uri);
        }


        public void OpenHtmlFile(byte[] data)
        {
            var url = CreateTempFile(data, "html");
            OpenUri(url);
        }

        public void OpenCsvFile(byte[] data)
        {
            var file = CreateTempFile(data, "csv");
            OpenUri(file);
        }
    }
}
