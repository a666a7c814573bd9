using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Completes overlapped file I/O: file handles are bound to one completion port, and worker
    /// threads take each completed request from it and run the IoThreadPoolTask stored with its
    /// overlapped structure.
    /// </summary>
    public class IoThreadPool : IIoThreadPool
    {
        private const uint Infinite = uint.MaxValue;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(IoThreadPool));

        private readonly IWin32 win32;
        private readonly NativeStatistics nativeStatistics = Singletone<NativeStatistics>.CreateInstance();
        private readonly IntPtr completionPort;
        private readonly List<Thread> threads = new List<Thread>();

        public IoThreadPool(IWin32 win32, int threadCount)
        {
            this.win32 = win32;
            completionPort = win32.CreateIoCompletionPort(Win32.InvalidHandleValue, IntPtr.Zero, IntPtr.Zero, 0);
            if (completionPort == IntPtr.Zero)
            {
                Win32Error.ThrowProperIo(win32.GetLastWin32Error());
            }

            for (int i = 0; i < threadCount; i++)
            {
                Thread thread = new Thread(Run) { IsBackground = true, Name = "IoThreadPool-" + i };
                threads.Add(thread);
                thread.Start();
            }
        }

        public static IoThreadPool CreateThreadPool()
        {
            return new IoThreadPool(Win32Real.CreateWin32(), Environment.ProcessorCount);
        }

        public void AttachFileHandleToPool(IntPtr fileHandle)
        {
            if (win32.CreateIoCompletionPort(fileHandle, completionPort, IntPtr.Zero, 0) == IntPtr.Zero)
            {
                Win32Error.ThrowProperIo(win32.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Posts one empty completion per thread, each of which ends one thread once the requests
        /// queued before it are done.
        /// </summary>
        public void ShutdownAndWaitForCompletion()
        {
            foreach (Thread thread in threads)
            {
                win32.PostQueuedCompletionStatus(completionPort, 0, IntPtr.Zero, IntPtr.Zero);
            }

            foreach (Thread thread in threads)
            {
                thread.Join();
            }

            win32.CloseHandle(completionPort);
        }

        private void Run()
        {
            while (true)
            {
                uint bytes;
                IntPtr key;
                IntPtr overlapped;
                bool success = win32.GetQueuedCompletionStatus(completionPort, out bytes, out key, out overlapped, Infinite);
                if (overlapped == IntPtr.Zero)
                {
                    if (!success)
                    {
                        logger.ErrorFormat("Failed to dequeue an I/O completion: {0}", win32.GetLastWin32Error());
                    }
                    return;
                }

                int errorCode = success ? 0 : win32.GetLastWin32Error();
                IoThreadPoolTask task = (IoThreadPoolTask)SpecialOverlapped.GetExtraInfo(overlapped).Target;
                if (!task.IsSyncTask)
                {
                    task.Execute((int)bytes, success, errorCode);
                }

                if (task.Seal())
                {
                    nativeStatistics.DecOverlappedObjects();
                    win32.FreeOverlapped(overlapped);
                }
            }
        }
    }
}
