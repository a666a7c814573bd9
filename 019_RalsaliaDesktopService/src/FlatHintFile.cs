/*
 * Stores hint paths one per line in a UTF-16 text file and reads such a file back as a set of
 * lines. Each batch is flushed explicitly after writing, and the writer is also created with its
 * auto-flush flag set.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using System.Text;
using Ralsalia.Common;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class FlatHintFile : IFlatHintFile
    {
        private IStreamWriter stream;

        public FlatHintFile(string path)
        {
            const bool AUTO_FLUSH = true;
            stream = T.Self.CreateStreamWriter(path, AUTO_FLUSH, Encoding.Unicode);
        }

        public void AppendHints(ICollection<string> hints)
        {
            stream.WriteLines(hints);
            stream.Flush();
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        public static HashSet<string> ReadAllFile(string path)
        {
            if (!T.Self.GetWin32FileSystem().FileExists(path))
            {
                // A missing file yields an empty set rather than an error. Duplicate lines
                // collapse into one entry, compared case-sensitively.
                return new HashSet<string>();
            }

            using (var reader = T.Self.CreateStreamReader(path, Encoding.Unicode))
            {
                return new HashSet<string>(reader.ReadAllLines());
            }
        }
    }
}
