using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A failure reported by the native VSS wrapper: the minor code is the wrapper's exit code
    /// shifted into the VSS range of EventCodes.MinorCode, with the Win32 last error beside it.
    /// </summary>
    public class VssWrapperException : DesktopServiceException
    {
        public VssWrapperException(ulong minorCode, uint lastError)
            : base(EventCodes.MajorCode.VSS_FAILURE, (EventCodes.MinorCode)minorCode,
                   string.Format("VSS wrapper failed with code {0}, last error {1}", minorCode, lastError), null)
        {
            LastError = lastError;
        }

        public uint LastError { get; private set; }

        /// <summary>
        /// A snapshot that timed out, or one refused because another is being taken, is worth
        /// retrying later and is not reported as a warning.
        /// </summary>
        public bool IsNonFatal
        {
            get
            {
                return Minor == EventCodes.MinorCode.VSS_TAKE_SNAPSHOT_TIMEOUT ||
                       Minor == EventCodes.MinorCode.VSS_FAILED_TO_TAKE_MORE_THAN_ONE_SNAPSHOT;
            }
        }
    }
}
