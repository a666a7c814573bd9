using System.Collections.Generic;

namespace Ralsalia.Desktop.Common.WinPE
{
    public interface IWinPeClientDeployer
    {
        void DeployForUpgrade(string bundleFilePath);

        string OriginalMirageFolder { get; }

        string NewMirageFolder { get; }

        string ExtractedMsiFolder { get; }

        string ExtractedBundleFolder { get; }

        List<string> ExcludeList { get; }
    }
}
