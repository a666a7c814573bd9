/*
 * Reads two VM identifiers, an instance id and a source id. For each, it runs an external utility
 * whose path and arguments come from configuration keys, then parses the utility's output as a
 * FusionGuid. InstanceId and SourceId return Guid.Empty until ReadVmtoolsIds has been called, and
 * also for any id that could not be read. Each read is best effort: a timeout, a non-zero exit
 * code, unparsable output or any exception yields Guid.Empty instead of an error. One failed read
 * does not stop the other.
 */
using System;
using Ralsalia.Desktop.Common;
using Ralsalia.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    public class VmInstanceIdentifier : IVmInstanceIdentifier
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(VmInstanceIdentifier));
        /// <summary>
        /// Used only for the utility path. The arguments are read through a separate
        /// T.Self.GetConfiguration() call.
        /// </summary>
        private IConfiguration configuration = T.Self.GetConfiguration();
        private Guid instanceId = Guid.Empty;
        private Guid sourceId = Guid.Empty;
        
        public Guid InstanceId { get { return instanceId; } }
        public Guid SourceId { get { return sourceId; } }

        public void ReadVmtoolsIds()
        {
            ReadInstanceId();
            ReadSourceId();
        }

        private void ReadInstanceId()
        {
            // The two strings are configuration key names, not the path and arguments themselves.
            instanceId = ReadVmtoolsdId("instanceIdExtractionUtilityPath", "instanceIdExtractionUtilityArguments");
        }

        private void ReadSourceId()
        {
            sourceId = ReadVmtoolsdId("sourceIdExtractionUtilityPath", "sourceIdExtractionUtilityArguments");
        }

        private Guid ReadVmtoolsdId(string utilityPathKey, string utilityArgumentsKey)
        {
            try
            {
                // The Unsafe variant may throw. This wrapper turns any exception into Guid.Empty
                // and logs the message at trace level.
                return UnsafeReadVmToolsdId(utilityPathKey, utilityArgumentsKey);
            }
            catch (Exception e)
            {
                // Read VmtoolsdId is best effort.
                logger.TraceFormat("ReadVmtoolsdId Couldn't read VmtoolsId, error: {0}.", e.Message);
                return Guid.Empty;
            }
        }

        private Guid UnsafeReadVmToolsdId(string utilityPathKey, string utilityArgumentsKey)
        {
            string output;
            var readVmtoolsdIdArgs = T.Self.GetConfiguration().GetConfigString(utilityArgumentsKey);

            // Environment variables in the configured path are expanded before it is run, e.g. a
            // path written with %ProgramFiles%.
            var expandedVmtoolsInfoExtractorTool = GetExpandedUtilityPath(utilityPathKey);

            logger.TraceFormat("ReadVmtoolsdId running for command: {0}, args: {1}", expandedVmtoolsInfoExtractorTool, readVmtoolsdIdArgs);
            if (!RunVmtoolsd(expandedVmtoolsInfoExtractorTool, readVmtoolsdIdArgs, out output))
            {
                return Guid.Empty;
            }
            
            // Reached only after a run that finished in time with exit code 0. The raw output is
            // parsed as it is.
            var readVmtoolsdId = ParseFusionGuid(output);
            logger.DebugFormat(
                "ReadVmtoolsdId successfully read from command: {0}, args: {1}, output: {2}, converted: {3}",
                expandedVmtoolsInfoExtractorTool, readVmtoolsdIdArgs, output, readVmtoolsdId);
            return readVmtoolsdId;
        }

        private bool RunVmtoolsd(string expandedVmtoolsInfoExtractorTool, string readVmtoolsdIdArgs, out string output)
        {
            int exitCode;
            // The limit is TicksPerSecond * 30 ticks, i.e. 30 seconds. A true result is treated as
            // a timeout, and the output is then ignored.
            var timeout = T.Self.ExecuteTillQuitWithOutput(expandedVmtoolsInfoExtractorTool,
                readVmtoolsdIdArgs, new TimeSpan(TimeSpan.TicksPerSecond * 30), out exitCode, out output);

            if (timeout)
            {
                logger.TraceFormat("ReadVmtoolsdId command with args {0} timeout.",
                    readVmtoolsdIdArgs);
                return false;
            }
            // Any non-zero exit code counts as failure, even if the utility produced output.
            if (exitCode != 0)
            {
                logger.TraceFormat("ReadVmtoolsdId command with args {0} exited with code: {1}.",
                    readVmtoolsdIdArgs, exitCode);
                return false;
            }
            return true;
        }

        private string GetExpandedUtilityPath(string utilityPathKey)
        {
            var vmtoolsInfoExtractorTool = configuration.GetConfigString(utilityPathKey);
            return T.Self.ExpandEnvironmentVariables(vmtoolsInfoExtractorTool);
        }

        private Guid ParseFusionGuid(string output)
        {
            FusionGuid readVmtoolsdId;
            var parsedResult = Guid.Empty;
            // If parsing fails, parsedResult keeps its Guid.Empty default and the unparsed output
            // is logged.
            if (FusionGuid.TryParse(output, out readVmtoolsdId))
            {
                parsedResult = readVmtoolsdId.Guid;
            }
            else
            {
                logger.TraceFormat("Failed to parse Fusion GUID from output {0}", output);
            }
            return parsedResult;
        }
    }
}
