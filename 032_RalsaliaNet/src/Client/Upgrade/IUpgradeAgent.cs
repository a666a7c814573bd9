/*
 * Client-side messages of the upgrade channel, each tagged with an Upgrade opcode; status uses the
 * two-value UpgradeError instead of ServerError.
 */
using Ralsalia.Net.Transport;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Client.Upgrade
{
    public interface IUpgradeAgent
    {
        [TransportOpcode(MessageOpcode.UpgradeClientOpenStream)]
        void OpenStream(long requestId, int streamId, UpgradeTransferStreamInfo info);

        [TransportOpcode(MessageOpcode.UpgradeClientXmitStreamBlock)]
        void XmitStreamBlock(long requestId, int streamId, byte[] block, bool isLast);

        [TransportOpcode(MessageOpcode.UpgradeClientXmitComplete)]
        void XmitComplete(long requestId, UpgradeError status);

        [TransportOpcode(MessageOpcode.UpgradeClientOnEventReported)]
        void OnEventReported(long requestId, UpgradeError status);
    }

    /// <summary>
    /// Success is 0, so default(UpgradeError) reads as Success.
    /// </summary>
    public enum UpgradeError
    {
        Success,
        Failure
    }
}
