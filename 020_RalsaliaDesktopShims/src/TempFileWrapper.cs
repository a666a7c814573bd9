using System;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// A fresh temp file that lives until the wrapper is disposed; a file already removed by then
    /// is left alone.
    /// </summary>
    public class TempFileWrapper : ITempFileWrapper
    {
        public TempFileWrapper()
        {
            FileName = T.Self.GetTempFileName();
        }

        public string FileName { get; private set; }

        public void Dispose()
        {
            if (T.Self.GetWin32FileSystem().FileExists(FileName))
            {
                T.Self.DeleteFile(FileName);
            }
        }
    }
}
