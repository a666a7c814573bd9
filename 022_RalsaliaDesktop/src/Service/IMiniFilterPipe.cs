/*
 * Declares a disposable byte-message channel: a one-way send, a send that returns a reply with its
 * size through an out parameter, and GetMessage returning an IBinaryStreamReader.
 */
using System;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public interface IMiniFilterPipe : IDisposable
    {
        void SendMessage(byte[] inBuffer);
        byte[] SendMessage(byte[] inBuffer, out int outBufferSize);
        IBinaryStreamReader GetMessage();
    }
}
