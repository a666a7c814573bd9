using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// Thrown where an absolute path is required and a relative one was given.
    /// </summary>
    public class RelativePathException : ArgumentException
    {
        public RelativePathException(string path)
            : base(string.Format("The path '{0}' is not absolute", path))
        {
        }
    }
}
