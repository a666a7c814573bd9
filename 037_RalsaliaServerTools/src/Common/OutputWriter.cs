namespace Ralsalia.Server.Tools.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// Write tool output either to a stream or to the console
    /// </summary>
    public class OutputWriter : IDisposable
    {
        /// <summary>the output stream, or null to write to the console</summary>
        private readonly TextWriter outputStream;

        /// <summary>
        /// Create a new OutputWriter that writes to the console
        /// </summary>
        public OutputWriter() : this(null)
        {
        }

        /// <summary>
        /// Create a new OutputWriter that writes to a given stream, or the console
        /// </summary>
        /// <param name="outputStream">Where to write, or null to write to the console</param>
        /// <remarks>Console output is different from the file output, in that console output
        /// can be replaced by a new message (if new line starts with the "\r" character)</remarks>
        public OutputWriter(TextWriter outputStream)
        {
            this.outputStream = outputStream;
        }

        /// <summary>
        /// Write a formatted message
        /// </summary>
        /// <param name="format">The format string</param>
        /// <param name="args">Formatting arguments (optional)</param>
        public void WriteLine(string format, params object[] args)
        {
            TextWriter writer = outputStream;
            if (outputStream == null)
            {
                writer = Console.Out;
                // Only console output gets the leading '\r', so a new line can overwrite the
                // previous progress text; file output stays free of it.
                format = '\r' + format;
            }

            // With no args the format is written literally, so braces in a plain message do not
            // throw a FormatException.
            if (args.Length > 0)
            {
                writer.WriteLine(format, args);
            }
            else
            {
                writer.WriteLine(format);
            }

            // Flushing after every line keeps the output current if the tool stops partway.
            writer.Flush();
        }

        /// <summary>
        /// Finalize the output streams
        /// </summary>
        public void Dispose()
        {
            // A console writer is never disposed, because Console.Out does not belong to this
            // object.
            if (outputStream != null)
            {
                outputStream.Flush();
                outputStream.Dispose();
            }
        }
    }
}
