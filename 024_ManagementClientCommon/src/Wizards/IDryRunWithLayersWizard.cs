/*
 * Dry-run wizard contract that adds CVD selection and an editable report name, with its change
 * event, to the program file diff wizard.
 */
using System;

using Management.ClientCommon.Controls;


namespace Management.ClientCommon.Wizards
{
    public interface IDryRunWithLayersWizard: IProgramFileDiffWizardBase, IAppLayerWizard, IWizardWindow, Windows.IManagementWindow
    {
        ICvdsSelectionControl GetCvdsSelectionControl();

        string ReportName { get; set; }

        event Action ReportNameChanged;
    }
}
