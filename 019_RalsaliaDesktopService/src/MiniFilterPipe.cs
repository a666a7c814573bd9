/*
 * Talks to a filter-manager communication port over two connections to the same port name, one
 * used only to receive and one used only to send. Receiving and sending each take their own lock
 * and reuse their own fixed buffer, so a receive that waits does not block sends. A non-zero
 * status from any port call raises a Win32Exception after the quit event has been checked. Dispose
 * closes both handles.
 */
using System;
using System.ComponentModel;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

using int32 = System.Int32;

namespace Ralsalia.Desktop.Service
{
    public class MiniFilterPipe : IMiniFilterPipe, IDisposable
    {
        /// <summary>
        /// Each of the two buffers is 70 KiB (71680 bytes), so a received payload can use at most
        /// 71664 bytes after the 16-byte message header.
        /// </summary>
        private const int BufferSize = 70 << 10;
        private const int FilterMessageHeaderSize = 16;

        private IWin32Api win32Api;
        private IntPtr writePort = IntPtr.Zero;
        private IntPtr readPort = IntPtr.Zero;
        private Object getObject = new object();
        private Object setObject = new object();
        private byte[] sendMessageBuffer = new byte[BufferSize];
        private byte[] getMessageBuffer = new byte[BufferSize];

        public MiniFilterPipe(string port)
        {
            win32Api = T.Self.GetWin32Api();
            ConnectToPortsInCorrectOrder(port);
        }

        private void ConnectToPortsInCorrectOrder(string port)
        {
            readPort = ConnectToPort(port);
            writePort = ConnectToPort(port);
        }

        private IntPtr ConnectToPort(string port)
        {
            IntPtr reserved = IntPtr.Zero;
            IntPtr context = IntPtr.Zero;
            IntPtr pPort;

            uint hr = win32Api.FilterConnectCommunicationPort(port, 0, reserved, 0, context, out pPort);
            ThrowIfFails(hr);
            return pPort;
        }

        public void SendMessage(byte[] inBuffer)
        {
            int32 bytesReturned;
            SendMessage(inBuffer, out bytesReturned);
        }

        /// <summary>
        /// This returns the shared sendMessageBuffer itself, not a copy, so the next send replaces
        /// its contents. outBufferSize reports how much of that buffer the reply filled.
        /// </summary>
        public byte[] SendMessage(byte[] inBuffer, out int32 outBufferSize)
        {
            using(T.Self.CreateSynchronizer(setObject))
            {
                return UnlockedSendMessage(inBuffer, out outBufferSize);
            }
        }

        private byte[] UnlockedSendMessage(byte[] inBuffer, out int32 outBufferSize)
        {
            uint hr = win32Api.FilterSendMessage(writePort, inBuffer, sendMessageBuffer, out outBufferSize);
            ThrowIfFails(hr);
            return sendMessageBuffer;
        }

        public IBinaryStreamReader GetMessage()
        {
            using(T.Self.CreateSynchronizer(getObject))
            {
                return UnlockedGetMessage();
            }
        }

        public IBinaryStreamReader UnlockedGetMessage()
        {
            uint hr = win32Api.FilterGetMessage(readPort, getMessageBuffer);
            ThrowIfFails(hr);
            // The reader starts just past the 16-byte header and spans the rest of the shared
            // receive buffer. The next GetMessage overwrites those same bytes.
            return T.Self.CreateBinaryStreamReader(getMessageBuffer, FilterMessageHeaderSize, BufferSize - FilterMessageHeaderSize);
        }

        private void ThrowIfFails(uint errorCode)
        {
            if (errorCode == 0)
            {
                return;
            }
            // The quit event is checked before the exception is thrown, so whatever that check
            // does during shutdown happens ahead of the Win32Exception.
            T.Self.GetQuitEvent().CheckQuitEvent();
            // The cast is unchecked, so a status such as 0x80070002 becomes the negative code
            // -2147024894.
            throw new Win32Exception((int32)errorCode);
        }

        public void Dispose()
        {
            win32Api.CloseHandle(readPort);
            win32Api.CloseHandle(writePort);
        }
    }
}
