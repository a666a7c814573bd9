using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The assembly name COM interface of fusion.dll (fusion.h), in vtable order up to
    /// GetDisplayName; a failing HRESULT throws.
    /// </summary>
    [ComImport, Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyName
    {
        void SetProperty(uint propertyId, IntPtr pvProperty, uint cbProperty);

        void GetProperty(uint propertyId, IntPtr pvProperty, ref uint pcbProperty);

        void Finalize();

        void GetDisplayName([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder szDisplayName,
                           ref uint pccDisplayName, ASM_DISPLAY_FLAGS dwDisplayFlags);
    }
}
