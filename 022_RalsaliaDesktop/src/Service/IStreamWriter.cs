/*
 * Disposable line writer that takes one line or a sequence of lines, with Flush as a separate call
 * alongside the writes.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IStreamWriter : IDisposable
    {
        void WriteLine(string line);
        void WriteLines(IEnumerable<string> lines);
        void Flush();
    }   
}
