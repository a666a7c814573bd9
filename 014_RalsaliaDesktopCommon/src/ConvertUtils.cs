using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Common
{
    public class ConvertUtils
    {
        /// <summary>
        /// Copies a marshalable struct into managed bytes. The length is its unmanaged size, which
        /// can differ from the managed layout.
        /// </summary>
        public static byte[] StructureToByteArray(object obj)
        {
            int len = Marshal.SizeOf(obj);
            var arr = new Byte[len];
            IntPtr ptr = Marshal.AllocHGlobal(len);
            // Passing false skips freeing old contents, since the memory is fresh and
            // uninitialised.
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, arr, 0, len);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }
    }
}
