using System;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Tracing;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.UploadEngine;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WindowsEvents;
using EventLogger = Ralsalia.Desktop.Common.WindowsEvents.EventLogger;
using Ralsalia.Desktop.Common.Crypto;
using SpecialPath = Ralsalia.Common.AlloyedRegistryUtils.SpecialPath;
using Ralsalia.Common.DesktopUtils;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Pack = 1 gives an exact 8-byte layout (two UInt32 fields) with no padding; field order and
    /// types must match the on-disk format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PIVOT_FILE_HEADER
    {
        public UInt32 magic;
        public UInt32 numOfRecords;
    }
}
