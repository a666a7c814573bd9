/*
 * A Win32Exception that can carry one file path, or a source and target path pair, and appends
 * each path that was set to its ToString text as an indented name = value line. Only the
 * constructor taking lastError passes an error code to the base; the others use the parameterless
 * base constructor.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace Ralsalia.Desktop.Common
{
    [Serializable]
    public class FileWin32Exception : Win32Exception
    {
        private String filePath;
        private String srcPath;
        private String targetPath;

        public FileWin32Exception()
        {
        }

        public FileWin32Exception(int lastError, string path) : base(lastError)
        {
            filePath = path;
        }

        public FileWin32Exception(string path)
        {
            filePath = path;
        }

        public FileWin32Exception(string src, string target)
        {
            srcPath = src;
            targetPath = target;
        }

        public override string ToString()
        {
            // The base text comes first, then "Data:" and the path lines; with no paths set,
            // "Data:" is followed by nothing.
            return String.Format("{0}\nData:{1}\n", base.ToString(), FormatData());
        }

        private string FormatData()
        {
            var builder = new StringBuilder();
            builder.Append(GetFieldLine("filePath", filePath));
            builder.Append(GetFieldLine("srcPath", srcPath));
            builder.Append(GetFieldLine("targetPath", targetPath));
            return builder.ToString();
        }

        private static string GetFieldLine(string name, string value)
        {
            // Null fields are dropped rather than printed as empty; e.g. filePath "C:\a" yields
            // "\n\tfilePath = C:\a".
            return value == null ? string.Empty : String.Format("\n\t{0} = {1}", name, value);
        }
    }
}
