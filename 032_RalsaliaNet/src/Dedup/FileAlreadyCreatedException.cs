using System;

namespace Ralsalia.Net.Dedup
{
    /// <summary>
    /// A file that was already created at the destination is asked for again; its construction is
    /// skipped.
    /// </summary>
    public class FileAlreadyCreatedException : Exception
    {
        public FileAlreadyCreatedException(string path)
            : base(string.Format("The file '{0}' was already created", path))
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}
