using System.IO;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A single-instance-store entry whose content is not what an entry holds (no valid header).
    /// </summary>
    public class SisInvalidDataException : IOException
    {
        public SisInvalidDataException(string message)
            : base(message)
        {
        }
    }
}
