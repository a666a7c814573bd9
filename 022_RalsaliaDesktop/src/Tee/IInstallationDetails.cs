/*
 * Read-only installation record of three single strings plus two string lists of keys.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Tee
{
    public interface IInstallationDetails
    {
        string TransformedProductId { get; }
        string LocalPackage { get; }
        string DisplayVersion { get; }

        List<string> InstallerKeys { get; }
        List<string> ComponentKeys { get; }
    }
}
