using System.IO;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// A single-instance-store entry that must exist is missing.
    /// </summary>
    public class SisEntryNotFoundException : FileNotFoundException
    {
        public SisEntryNotFoundException(string sisPath)
            : base("SIS entry not found: " + sisPath, sisPath)
        {
        }
    }
}
