using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// A failing NTSTATUS returned by a native call (the Nt* and registry functions), which is not a
    /// Win32 error code and so cannot go into a Win32Exception.
    /// </summary>
    public class NtException : Exception
    {
        public NtException(uint ntStatus)
            : base(String.Format("NT status 0x{0:X8}", ntStatus))
        {
        }
    }
}
