/*
 * Contract that bundles a policy's name, description, identifier and latest image version with its
 * detailed and factory DesktopPolicy objects.
 */
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Models
{
    public interface IPolicyFullInfo
    {
        string Name { get; set; }
        string Description { get; set; }
        PolicyIdentifier PolicyIdentifier { get; set; }
        ImageVersion LatestVersion { get; set; }
        DesktopPolicy DetailedInfo { get; set; }
        DesktopPolicy FactoryPolicy { get; set; }
    }
}
