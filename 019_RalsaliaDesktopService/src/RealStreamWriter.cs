using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IStreamWriter over a text file, appended to or overwritten.
    /// </summary>
    public class RealStreamWriter : IStreamWriter
    {
        private readonly StreamWriter writer;

        public RealStreamWriter(string path, bool toAppend, Encoding encoding)
        {
            writer = new StreamWriter(path, toAppend, encoding);
        }

        public void WriteLine(string line)
        {
            writer.WriteLine(line);
        }

        public void WriteLines(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }
        }

        public void Flush()
        {
            writer.Flush();
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
