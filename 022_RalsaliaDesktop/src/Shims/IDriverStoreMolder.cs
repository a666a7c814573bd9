/*
 * Driver package planning contract with a parameterless Mold call plus read-only sets of package
 * strings to install, uninstall, publish, unpublish or stage.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Shims
{
    public interface IDriverStoreMolder
    {
        HashSet<string> OutOfBoxPackagesToInstall { get; }
        /// <summary>
        /// The only dictionary among these, pairing each package string with a second string.
        /// </summary>
        Dictionary<string, string> OutOfBoxPackagesToUninstall { get; }

        HashSet<string> InboxPackagesToInstall { get; }
        HashSet<string> InboxPackagesToUninstall { get; }

        HashSet<string> InboxPackagesToPublish { get; }
        HashSet<string> InboxPackagesToUnpublish { get; }
        HashSet<string> FileRepositoryDirsToStage { get; }

        void Mold();
    }
}
