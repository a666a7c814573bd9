/*
 * Extends the compatibility validation view with a system-only restore choice that can be set,
 * enabled and reported.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IRestoreValidationControl : ICompatibilityValidationControl
    {
        bool SystemOnlyRestore { get; set; }

        bool SystemOnlyEnabled { get; set; }

        event Action<bool> SystemOnlyRestoreSelected;
    }
}
