/*
 * Packed 6-byte record header of three UInt16 fields in declared order; Pack = 1 leaves no
 * padding, so reordering the fields changes the bytes.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Service
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PIVOT_RECORD_HEADER
    {
        public UInt16 opCode;
        public UInt16 sizeOfSource;
        public UInt16 sizeOfTarget;
    }
}
