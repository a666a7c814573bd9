/*
 * Snapshot picker. InitSnapshotList takes the archives, a time zone and the CVD. The chosen
 * snapshot is read or reported as an ExtendedArchiveInfo.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface ISnapshotListControl
    {
        ExtendedArchiveInfo SelectedSnapshot { get; }

        void ShowDiff(bool visible);

        void InitSnapshotList(ICollection<ExtendedArchiveInfo> archives, TimeZoneInfo timeZoneInfo, ManagementCvdInfo cvd);

        event Action<ExtendedArchiveInfo> SelectionChanged;

        bool SystemOnly { get; set; }
        bool SystemOnlyEnabled { get; set; }
    }
}
