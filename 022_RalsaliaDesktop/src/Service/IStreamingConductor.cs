/*
 * Single-method contract that maps a FileEntry to an unsigned 32-bit priority, leaving the meaning
 * of higher or lower values to implementations.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    public interface IStreamingConductor
    {
        UInt32 GetFilePriority(FileEntry fileEntry);
    }
}
