/*
 * Declares offline domain join provisioning: Provision returns a string, and
 * ProvisionAndImpersonate also takes credentials and returns DomainJoinData.
 */
namespace Ralsalia.Common.OfflineDomainJoin
{
    public interface IOfflineDomainJoin
    {
        string Provision(string domainName, string machineName, string ou);
        DomainJoinData ProvisionAndImpersonate(string username, string password, string domainName, string machineName, string ou);
    }
}
