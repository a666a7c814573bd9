/*
 * View contract for choosing app layers. Init supplies the available and the assigned lists.
 * AddedApps and RemovedApps report the two change lists back to the presenter. Events report value
 * and selection changes and the program-files diff button.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IAppLayerSelectionControl
    {
        IList<BaseImageInfo> AddedApps { get; }

        IList<BaseImageInfo> RemovedApps { get; }

        bool ProgramFilesDiffButtonEnable { set; }

        void Init(IList<BaseImageInfo> availableApps, IList<BaseImageInfo> assignedApps);

        bool IsInit();

        event Action PaneValuesChanged;

        event Action<BaseImageInfo> SelectionChanged;

        event Action ExportProgramFilesDiffClick;

        void Close();

        void ShowProgramFilesDiffButton(bool show);

        bool ShowOnlyLatestLayersChecked { get; }
    }
}
