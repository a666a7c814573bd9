using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Tracing;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Common.WindowsEvents;
using EventLogger = Ralsalia.Desktop.Common.WindowsEvents.EventLogger;
using Ralsalia.Desktop.Common.Crypto;
using SpecialPath = Ralsalia.Common.AlloyedRegistryUtils.SpecialPath;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.UploadEngine;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Line-oriented writer; Flush pushes buffered lines out, and disposal releases the underlying
    /// stream.
    /// </summary>
    public interface IStreamWriter : IDisposable
    {
        void WriteLine(string line);
        void WriteLines(IEnumerable<string> lines);
        void Flush();
    }   
}
