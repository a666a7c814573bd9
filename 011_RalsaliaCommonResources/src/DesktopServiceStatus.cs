using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The status the desktop service reports to its tray, credential provider and server. Holds
    /// the members that DesktopStateString reads: the resource key of the current ignition step
    /// (empty outside ignition) and the values formatted into its text.
    /// </summary>
    [Serializable]
    public class DesktopServiceStatus
    {
        public string ignitionStepDescriptionResourceKey;
        public object[] ignitionStepDescriptionFormatParameters;
    }
}
