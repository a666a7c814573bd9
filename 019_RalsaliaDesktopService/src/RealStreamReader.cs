using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IStreamReader over a text file.
    /// </summary>
    public class RealStreamReader : IStreamReader
    {
        private readonly StreamReader reader;

        public RealStreamReader(string path, Encoding encoding)
        {
            reader = new StreamReader(path, encoding);
        }

        public string ReadLine()
        {
            return reader.ReadLine();
        }

        public IEnumerable<string> ReadAllLines()
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                yield return line;
            }
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
