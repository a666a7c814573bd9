/*
 * Holds the settings parsed for one branch reflector, plus the validation text that is later
 * written to the output CSV.
 */
using gen = System.Collections.Generic;
namespace Ralsalia.Server.Tools.ConfigureBranchReflector
{
    using Ralsalia.Common;
    using Ralsalia.Common.Cli;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    public class BranchReflectorParameters
    {
        public ContainerId containerID;
        
        public int maxConnections;

        public int cacheSizeInGb;

        public string[] subnets;

        public string validation;
        
        public string cacheDrive;

        /// <summary>
        /// Expected column count of an input CSV line; it matches the five CsvFormat values.
        /// </summary>
        public int inputNumOfFields = 5;
    }
}
