using System.IO;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A single-instance-store entry could not be opened for update within the retries.
    /// </summary>
    public class SisEntryAccessException : IOException
    {
        public SisEntryAccessException(string sisPath)
            : base("Cannot get read-write access to SIS entry: " + sisPath)
        {
            SisPath = sisPath;
        }

        public string SisPath { get; private set; }
    }
}
