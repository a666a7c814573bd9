using System;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// A deletion list that was cut short while it was written (see DelListReader).
    /// </summary>
    public class DelListCorruptedException : Exception
    {
        public DelListCorruptedException(string path)
            : base(string.Format("The deletion list {0} is incomplete", path))
        {
        }
    }
}
