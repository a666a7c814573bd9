/*
 * Mutable settings bundle for a mass migration: CSV input and output paths, domain join details,
 * server, collection name, warning handling, pre-migration command, and device name prefix.
 */
namespace Ralsalia.Common
{
    public struct MassMigrationParameters
    {
        public string inputCsvPath;
        public string outputCsvPath;    
        public string domainJoinUsername;
        public string domainJoinDomain;
        public string domainJoinOU;
        public string domainJoinPassword;
        public string serverAddress;
        public string newCollectionName;
        public bool shouldIgnoreWarnings;
        public string preMigrationCommand;
        public string targetDeviceNamePrefix;
    }
}
