namespace Ralsalia.Common
{
    /// <summary>
    /// This structure holds information about the executable's parameters
    /// The information includes the paths of the input and the output CSV files,
    /// The path of the bi-matcher rules file as well as the server's addess.
    /// </summary>
    public struct BiMatcherParameters
    {
        /// <summary>
        /// The path of the input CSV file.
        /// The input file contains a list of CVDs for which a bi-migration operation should be performed
        /// </summary>
        public string inputCsvPath;

        /// <summary>
        /// The path of the output CSV file.
        /// The output file contains a list of pairs, each pair contains two CVD ids:
        /// the CVD that should be migrated off the server and the one that should be migrated onto the server
        /// </summary>
        public string outputCsvPath;

        /// <summary>
        /// The path of the bi matching rules file.
        /// Contains information about the bi-migration rules
        /// </summary>
        public string biMatchRulesPath;

        /// <summary>
        /// The server's address.
        /// </summary>
        public string serverAddress;
    }
}
