/*
 * Adds the driver library to the device path in the merged software hive on two commit hooks,
 * passing the new local manifest. Restoring user data always passes false as the last argument,
 * while pre-commit passes whether the hive is an XP hive.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims {
    public class DriverLibraryShim : IOnPreCommit, IOnRestoreUserData {
        public void OnRestoreUserData(CommitParameters commitParameters) {
            T.Self.AddDriverLibraryToDevicePath(commitParameters.LoadedMergedSoftwareHive,
                commitParameters.ManifestCatalog.NewLocalManifest, false);
        }

        public void OnPreCommit(CommitParameters commitParameters) {
            T.Self.AddDriverLibraryToDevicePath(commitParameters.LoadedMergedSoftwareHive,
                commitParameters.ManifestCatalog.NewLocalManifest,
                T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive));
        }
    }
}
