using static Ralsalia.Common.UsmtVersionAnalyzer;

namespace Management.ClientCommon.Helper
{
    /// <summary>
    /// Manages the process of a device migration scan.
    /// </summary>
    public interface IUsmtTransferer
    {
        /// <summary>
        /// Initiales the scanning process (setup code).
        /// </summary>
        /// <returns>Either null if it wasn't done (missing resources), or the detected USMT version.</returns>
        UsmtVersion InitiateScan();
        /// <summary>
        /// Transfers the next chunk of scan data (while refreshing the <see cref="Progress"/> property).
        /// </summary>
        void TransferNext();
        /// <summary>
        /// Cancels the operations and cleans-up.
        /// </summary>
        void Cancel();
        /// <summary>
        /// The current progress of the USMT guest user profile scan.
        /// </summary>
        float Progress { get; }
        /// <summary>
        /// Whether the scanning process has ended or not.
        /// </summary>
        bool Done { get; }
        /// <summary>
        /// Whether the scanning process was interrupted, and was canceled through <see cref="Cancel"/>.
        /// </summary>
        bool WasCanceled { get; }
        /// <summary>
        /// Commits the scan.
        /// </summary>
        void Commit();
        /// <summary>
        /// Revers the results of the scan.
        /// </summary>
        void Revert();
    }
}
