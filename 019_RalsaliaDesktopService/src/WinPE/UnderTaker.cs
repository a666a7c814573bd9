using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Pre-boot variant of the post-operation tools: no boot follows that would run the pivot, so
    /// the pivot runs here, inline, and then the driver library's post-pivot bare-metal scripts.
    /// </summary>
    public class UnderTaker
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UnderTaker));
        private readonly CommitOperation commitOperation;

        public UnderTaker(CommitOperation commitOperation)
        {
            this.commitOperation = commitOperation;
        }

        public void Undertake()
        {
            logger.InfoFormat("Running the pivot inline after {0}", commitOperation);
            T.Self.RunPivotInline();
            T.Self.RunScriptsInDriverLibrary(commitOperation.ToString(),
                Constants.DriverLibraryPostPivotBareMetalScriptPattern, EventCodes.MajorCode.POST_PIVOT_BARE_METAL_SCRIPT);
        }
    }
}
