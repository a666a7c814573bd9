using System.Collections.Generic;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Management.Server.BackRunner.Drivers {
    /// <summary>
    /// Represents an object which finds drivers within a file system.
    /// </summary>
    public interface IDriverFinder {
        /// <summary>
        /// Finds driver within a file system, under the given root.
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="root"></param>
        /// <returns></returns>
        List<string> FindDrivers(IReadOnlyFileSystem fs, string root);
    }
}
