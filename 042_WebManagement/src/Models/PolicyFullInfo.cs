using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Models
{
    /// <summary>
    /// What the policy page shows of one policy: its info and content, the latest version of the
    /// policy and the factory policy to compare with.
    /// </summary>
    public class PolicyFullInfo : IPolicyFullInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public PolicyIdentifier PolicyIdentifier { get; set; }
        public ImageVersion LatestVersion { get; set; }
        public DesktopPolicy DetailedInfo { get; set; }
        public DesktopPolicy FactoryPolicy { get; set; }
    }
}
