/*
 * Appends hints to a binary file through a writer and counts how many this instance appended.
 * Static methods read a hint file back either as a list or hint by hint, treating a missing file
 * as empty.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
    public class HintFile : IHintFile
    {
        private IBinaryStreamWriter writer;
        /// <summary>
        /// Counts only hints appended through this instance and starts at 0, even if the file
        /// already held hints. HintBank compares it with its configured maximum.
        /// </summary>
        private uint numHints = 0;

        public HintFile(string path)
        {
            writer = T.Self.CreateBinaryStreamWriter(path, true);
        }

        public void AppendHints(ICollection<Hint> hints)
        {
            numHints += (uint) hints.Count;
            T.Self.SerializeHints(hints, writer);
            writer.Flush();
        }

        public void AppendHint(Hint hint)
        {
            // Unlike the batch methods, this does not flush. A run of single appends relies on the
            // writer being flushed or disposed later.
            ++numHints;
            T.Self.SerializeHints(new List<Hint>{hint}, writer);
        }

        public void AppendLegacyHints(ICollection<string> hintPaths)
        {
            numHints += (uint)hintPaths.Count;
            T.Self.SerializeHints(ToLegacyHints(hintPaths), writer);
            writer.Flush();
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        public static ICollection<Hint> ReadAllHints(string path)
        {
            // A missing file gives an empty list. The callback overload below simply returns
            // without calling the action.
            if (!T.Self.GetWin32FileSystem().FileExists(path))
            {
                return new List<Hint>();
            }

            using (var reader = T.Self.CreateBufferedBinaryStreamReader(path))
            {
                return T.Self.DeserializeHints(reader);
            }
        }

        public static void ReadAllHints(string path, Action<Hint> action)
        {
            if (!T.Self.GetWin32FileSystem().FileExists(path))
            {
                return;
            }

            using (var reader = T.Self.CreateBufferedBinaryStreamReader(path))
            {
                T.Self.DeserializeHints(reader, action);
            }
        }

        public uint NumHints
        {
            get { return numHints; }
        }

        /// <summary>
        /// Each path becomes an OPEN|LEGACY hint with index number 0.
        /// </summary>
        private ICollection<Hint> ToLegacyHints(ICollection<string> paths)
        {
            var result = new List<Hint>();
            foreach (var path in paths)
            {
                result.Add(new Hint(path, DriverConstants.HintType.MR_HINT_TYPE_OPEN | DriverConstants.HintType.MR_HINT_TYPE_LEGACY, 0));
            }
            return result;
        }
    }
}
