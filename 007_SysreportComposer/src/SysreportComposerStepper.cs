using System.Windows.Controls;

namespace SysreportComposer
{
    /// <summary>
    /// Moves the wizard between its tabs. Previous is disabled on the first step; Next on the last
    /// step ends the program. Reaching the summary fills it in.
    /// </summary>
    public class SysreportComposerStepper
    {
        private readonly TabControl parentContainer;
        private readonly SysreportComposerEliminator eliminator;
        private readonly Button btnPreviousStep;
        private readonly Button btnNextStep;
        private readonly SysreportComposerSummaryCoordinator summaryCoordinator;

        public SysreportComposerStepper(TabControl parentContainer, SysreportComposerEliminator eliminator, Button btnPreviousStep,
                                        Button btnNextStep, SysreportComposerSummaryCoordinator summaryCoordinator)
        {
            this.parentContainer = parentContainer;
            this.eliminator = eliminator;
            this.btnPreviousStep = btnPreviousStep;
            this.btnNextStep = btnNextStep;
            this.summaryCoordinator = summaryCoordinator;
            GoTo(0);
        }

        public void NextStep()
        {
            if (parentContainer.SelectedIndex >= parentContainer.Items.Count - 1)
            {
                eliminator.Kill();
                return;
            }
            GoTo(parentContainer.SelectedIndex + 1);
        }

        public void PreviousStep()
        {
            if (parentContainer.SelectedIndex > 0)
            {
                GoTo(parentContainer.SelectedIndex - 1);
            }
        }

        private void GoTo(int index)
        {
            parentContainer.SelectedIndex = index;
            btnPreviousStep.IsEnabled = index > 0;
            bool last = index == parentContainer.Items.Count - 1;
            btnNextStep.Content = last ? "Finish" : "Next";
            if (SysreportComposerUtils.GetCurrentStep(parentContainer) == SysreportComposerSteps.Summary)
            {
                summaryCoordinator.UpdateSummary();
            }
        }
    }
}
