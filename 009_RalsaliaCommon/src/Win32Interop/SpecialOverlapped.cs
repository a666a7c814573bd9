/*
 * Mirrors the native overlapped-I/O block with one extra trailing pointer-sized field, and
 * recovers the GCHandle stored in that field from a raw pointer to the block.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Common.Win32Interop
{
    public struct SpecialOverlapped
    {
        internal IntPtr internalLow;
        internal IntPtr internalHigh;
        internal int offsetLow;
        internal int offsetHigh;
        internal IntPtr eventHandle;
        internal IntPtr extraInfo;

        /// <summary>
        /// The pointer must address such a block whose extra field was set from GCHandle.ToIntPtr.
        /// </summary>
        public static unsafe GCHandle GetExtraInfo(IntPtr overlapped)
        {
            SpecialOverlapped* current = (SpecialOverlapped*) overlapped;

            return GCHandle.FromIntPtr(current->extraInfo);
        }
    }
}
