/*
 * Base-image selection view with a warning text and a program-files diff button that can be shown,
 * enabled and clicked.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IBiSelectionControl
    {
        event Action ExportProgramFilesDiffClick;

        string Warning { set; }

        bool ProgramFilesDiffButtonEnable { set; }

        void ShowProgramFilesDiffButton(bool show);
    }
}
