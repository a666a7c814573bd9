using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The status the desktop service reports to its tray, credential provider and server. Holds
    /// the members that DesktopStateString reads: the resource key of the current ignition step
    /// (empty outside ignition) and the values formatted into its text.
    /// </summary>
    [Serializable]
    public class DesktopServiceStatus
    {
        public string ignitionStepDescriptionResourceKey;
        public object[] ignitionStepDescriptionFormatParameters;
        public int currentIgnitionStepIndex;
        public int totalIgnitionSteps;
        public DesktopState state;
        public DesktopSupplementState supplementState;
        public DesktopTransferProgress progress = new DesktopTransferProgress();
        public bool verifyingDownload;
        public bool connected;
        /// <summary>
        /// True when the server is reached from outside, through an edge server.
        /// </summary>
        public bool external;
        public string serverAddress;
        public string hostName;
        public BiInfo actualBaseImage;
        /// <summary>
        /// The last uploaded snapshot's time as a UTC FILETIME; 0 before the first upload.
        /// </summary>
        public long lastUploadSnapshotTime;
        /// <summary>
        /// The policy in force; the tray fetches its configuration when this changes.
        /// </summary>
        public PolicyIdentifier policyId;
        public bool needStreaming;
        public bool isReferenceMachine;
        public string authenticationUserMessage;
        public DesktopTransferProgress ignitionProgress = new DesktopTransferProgress();

        /// <summary>
        /// True when lastUploadSnapshotTime holds a time that a date can be made of.
        /// </summary>
        public bool IsValidLastUploadSnapshotTime()
        {
            return lastUploadSnapshotTime > 0 && lastUploadSnapshotTime <= DateTime.MaxValue.ToFileTimeUtc();
        }
    }
}
