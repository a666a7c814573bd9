/*
 * Enforcement option view with a read-only MCleanup flag and a message text.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IEnforceTypeControl
    {
        event Action ExportProgramFilesDiffClick;

        bool MCleanup { get; }

        string Message { set; }
    }
}
