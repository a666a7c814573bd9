/*
 * Byte-exact header of two unsigned 32-bit fields; sequential layout with Pack = 1 gives 8 bytes,
 * with magic first and then numOfRecords.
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
    public struct PIVOT_FILE_HEADER
    {
        public UInt32 magic;
        public UInt32 numOfRecords;
    }
}
