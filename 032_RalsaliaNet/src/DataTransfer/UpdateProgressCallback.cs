/*
 * Progress callback that carries the stream info, a count of bytes sent and isLast.
 */
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
    public delegate void UpdateProgressCallback(TransferStreamInfo info, long bytesSent, bool isLast);
}
