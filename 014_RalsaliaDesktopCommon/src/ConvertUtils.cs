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
            // Passing true frees old contents in fresh uninitialised memory, which is only
            // harmless for structs with no reference fields.
            Marshal.StructureToPtr(obj, ptr, true);
            Marshal.Copy(ptr, arr, 0, len);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }
    }
}
