/*
 * Dashboard view fed entirely through write-only setters. These cover event counts split by server
 * and client and by severity, status, capacity, compliance, desktop update and WAN figures, and a
 * refreshing flag. Link events let the presenter navigate to a node view, an event type and
 * severity, or the progress and compliance screens.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IDashboardControl : IContainerControl
    {
        int ServerCriticalCount { set; }
        int ClientCriticalCount { set; }
        int ServerWarningCount { set; }
        int ClientWarningCount { set; }
        int ServerInfoCount { set; }
        int ClientInfoCount { set; }

        /// <summary>
        /// Both arguments are nullable, so the total and the up count can each be set as unknown on
        /// its own.
        /// </summary>
        void SetStatusValue(int? total, int? up);

        DateTime ExpiryDate { set; }

        Dictionary<string, long> CapacityStatus { set; }

        double DPValue { set; }

        double ComplianceValue { set; }

        int DesktopUpdatesTotalReady { set; }

        int[] DesktopUpdates { set; }

        WanStats UploadWanStat { set; }

        WanStats DownloadWanStat { set; }

        bool Refreshing { set; }

        event Action<NodeType> ControlLinkToViewAction;
        event Action<EventType, EventSeverity> ControlLinkToEventAction;
        event Action LinkToDownloadProgressAction;
        event Action LinkToUploadProgressAction;
        event Action LinkToComplianceAction;

        void ResizeControl();
        event Action OnResizeRequired;
        Ralsalia.Management.Common.LicenseType LicenseType { set; }
    }
}
