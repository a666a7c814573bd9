namespace Ralsalia.Server.Tools.MassOperation
{
    /// <summary>
    /// The command line of a mass operation tool, as ArgumentsParser reads it.
    /// </summary>
    public class MassOperationParameters
    {
        public string inputCsvPath;
        public string outputCsvPath;
        public string serverAddress;
        public string domainJoinUsername;
        public string domainJoinPassword;
        public string domainJoinDomain;
        public string domainJoinOU;
        public string newCollectionName;
        public string newCollectionDescription;
        public string targetDeviceNamePrefix;
        public bool shouldIgnoreWarnings;
        public bool validate;
        public bool downloadAndApply;
        public bool blocking;
        public string preOperationCommand;
    }
}
