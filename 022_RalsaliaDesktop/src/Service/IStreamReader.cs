/*
 * Disposable line reader that returns one line at a time or a sequence of all lines.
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
    public interface IStreamReader : IDisposable
    {
        string ReadLine();
        /// <summary>
        /// An IEnumerable may be produced lazily, so enumerate it fully before disposing the
        /// reader.
        /// </summary>
        IEnumerable<string> ReadAllLines();
    }
}
