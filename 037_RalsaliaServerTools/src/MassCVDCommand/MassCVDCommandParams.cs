using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.MassCVDCommand
{
    /// <summary>
    /// The parsed command line of MassCVDCommand, handed from the argument handler to the logic.
    /// </summary>
    public class MassCVDCommandParams
    {
        public List<PvdId> cvdIds;
        public string serverAddress;
        public MassCVDCommandType commandType;
        public string errorCVDListPath;
        public string processedCVDListPath;
        public int commandIntervalInSeconds;
        public bool isDryRun;
    }
}
