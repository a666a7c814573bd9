/*
 * Output target for streams. OpenStream, XmitStreamBlock and XmitComplete each take a
 * parameterless OnXmitBlockSent callback and, unlike the IRemoteAgent methods, no requestId.
 */
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Common;

namespace Ralsalia.Net.Client
{
    public delegate void OnXmitBlockSent();

    public interface IXmitTarget
    {
        void OpenStream(int streamId, TransferStreamInfo info, OnXmitBlockSent callback);

        void XmitStreamBlock(int streamId, byte[] block, bool isLast, OnXmitBlockSent callback);

        void XmitComplete(ServerError status, OnXmitBlockSent callback);
    }

    public enum XmitDataType
    {
        FileBlock, FileAttributes, EndOfData, FilePatch
    }
}
