using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace SysreportComposer
{
    /// <summary>
    /// Runs one step's test logic in the background. While it runs, the step and the Previous and
    /// Next buttons are disabled; progress messages go to the output box and the status label ends
    /// as Success or Failed (the validator reads it back). A failed database test moves the
    /// enforcer to its next scenario.
    /// </summary>
    public class SysreportComposerTester
    {
        private readonly Button btnPreviousStep;
        private readonly Button btnNextStep;
        private readonly Grid stepGrid;
        private readonly Image statusImage;
        private readonly Label statusLabel;
        private readonly TextBox output;
        private readonly ISysreportComposerLogic logic;
        private readonly SysreportComposerDbTestEnforcer dbTestEnforcer;
        private bool running;

        public SysreportComposerTester(Button btnPreviousStep, Button btnNextStep, Grid stepGrid, Image statusImage,
            Label statusLabel, TextBox output, ISysreportComposerLogic logic, SysreportComposerDbTestEnforcer dbTestEnforcer)
        {
            this.btnPreviousStep = btnPreviousStep;
            this.btnNextStep = btnNextStep;
            this.stepGrid = stepGrid;
            this.statusImage = statusImage;
            this.statusLabel = statusLabel;
            this.output = output;
            this.logic = logic;
            this.dbTestEnforcer = dbTestEnforcer;
            Reset();
        }

        public void Run()
        {
            if (running)
            {
                return;
            }
            running = true;
            SetStatus(SysreportComposerTestStatus.Running);
            output.Clear();
            SetControlsEnabled(false);
            logic.Run(OnProgress, OnCompleted);
        }

        public void Reset()
        {
            SetStatus(SysreportComposerTestStatus.Uninitiated);
            output.Clear();
        }

        private void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            output.AppendText(e.UserState + Environment.NewLine);
            output.ScrollToEnd();
        }

        private void OnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            running = false;
            SetControlsEnabled(true);
            if (e.Error != null)
            {
                output.AppendText("Error: " + e.Error.Message + Environment.NewLine);
                SetStatus(SysreportComposerTestStatus.Failed);
                if (logic is SysreportComposerDbTestLogic)
                {
                    dbTestEnforcer.NextTestBecauseOfFailure();
                }
                return;
            }
            SetStatus(SysreportComposerTestStatus.Success);
        }

        private void SetStatus(SysreportComposerTestStatus status)
        {
            statusLabel.Content = status.ToString();
            statusImage.Visibility = status == SysreportComposerTestStatus.Uninitiated
                ? System.Windows.Visibility.Hidden
                : System.Windows.Visibility.Visible;
        }

        private void SetControlsEnabled(bool enabled)
        {
            stepGrid.IsEnabled = enabled;
            btnPreviousStep.IsEnabled = enabled;
            btnNextStep.IsEnabled = enabled;
        }
    }
}
