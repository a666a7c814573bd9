/*
 * Collects the command-line options, together with the management proxy and helper built from
 * them. It also turns the single-device options into a five-item row shaped like one CSV line.
 */
namespace Ralsalia.Server.Tools.ConfigureBranchReflector
{
    using gen = System.Collections.Generic;
    using System.Linq;

    using Ralsalia.Management.Common;

    public class BranchReflectorsGlobalParameters
    {
        public string serverAddress;
        public AdminApiProxy serverCfg;
        public AdminApiUtils adminApiUtils;
        public string inputCsvPath;
        public string outputCsvPath;
        public bool isExclusive;


        //Single Device Parameters
        public string deviceId;
        public string maxConnections;
        public string cacheSizeInGb;
        /// <summary>
        /// Each -subnet option is appended with a trailing space, so this holds the space-separated
        /// list of subnets, or null when no subnet was given.
        /// </summary>
        public string subnets;
        public string cacheDrive;

        /// <summary>
        /// Item order follows CsvFormat (device id, max connections, cache size, subnets, drive),
        /// so BranchReflector can parse this list exactly like a CSV line.
        /// </summary>
        public gen.List<string> GetSingleDeviceArgs()
        {
            return new[] { this.deviceId, this.maxConnections, this.cacheSizeInGb, this.subnets, this.cacheDrive }.ToList();
        }
    }
}
