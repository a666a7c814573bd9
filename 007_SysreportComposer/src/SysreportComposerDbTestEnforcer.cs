/*
 * Keeps the database-backup scenario radio buttons, the description text, the path label and box,
 * and the test button caption consistent with one current scenario value. Radio buttons 0 to 4
 * stand for AutoShare, AutoShareEveryone, SpecifyLocation, BackupManually and DoNotBackup. The
 * parameterless EnforceSelectedTestScenario writes the UI from the field, and GetDbScenario reads
 * the scenario back from the buttons. After a failed test, NextTestBecauseOfFailure advances to
 * the next scenario for the first two scenarios and sets a one-shot flag. From SpecifyLocation on
 * it only offers Retry. NextTest and that comparison rely on the enum's numeric order.
 */
using System.Windows.Controls;

namespace SysreportComposer
{

    /// <summary>
    /// Provides def. of logic for buttons and text-box changes
    /// The objective is to provide descriptive text for each test-scenario (radio-button), and enable navigation to next scenario in case of failure
    /// </summary>
    public class SysreportComposerDbTestEnforcer
    {
        private const string DefaultTestDbButtonText = "Test";
        private const string NextTestDbButtonText = "Next Test";
        private const string RetryTestDbButtonText = "Retry";
        /// <summary>
        /// The value the UI is written from; it starts as AutoShare.
        /// </summary>
        private SysreportComposerDbTestScenario currentTestScenario;
        /// <summary>
        /// Needs at least five buttons, indexed as in the switch below.
        /// </summary>
        private readonly RadioButton[] testRadioButtons;
        private readonly TextBlock scenarioDescription;
        private readonly Label lblDbSharePath;
        private readonly TextBox txtDbSharePath;
        private readonly Button btnTestDb;
        /// <summary>
        /// One-shot flag: set when a failure moves to the next scenario and cleared by the next
        /// call of the two-argument EnforceSelectedTestScenario.
        /// </summary>
        private bool isTestFailed;
        
        /// <summary>
        /// Initializes tester with objects from main window
        /// </summary>
        public SysreportComposerDbTestEnforcer(RadioButton[] testRadioButtons,
            TextBlock scenarioDescription, Label lblDbSharePath,
            TextBox txtDbSharePath, Button btnTestDb)
        {
            this.testRadioButtons = testRadioButtons;
            this.scenarioDescription = scenarioDescription;
            this.lblDbSharePath = lblDbSharePath;
            this.txtDbSharePath = txtDbSharePath;
            this.btnTestDb = btnTestDb;
            isTestFailed = false;
            currentTestScenario = SysreportComposerDbTestScenario.AutoShare;
            // Applies AutoShare at once, so at startup button 0 is checked and the path controls
            // are hidden.
            EnforceSelectedTestScenario();
        }

        /// <summary>
        /// Applies chagnes to the enforcer that are relevant to the newly selected scenario
        /// </summary>
        public void EnforceSelectedTestScenario(SysreportComposerDbTestScenario newScenario, SysreportComposerTester databaseBackupTester)
        {
            // While the flag is set, the call only clears it, keeping the Next Test caption, the
            // tester's state and the current scenario.
            if (isTestFailed)
            {
                isTestFailed = false; 
                return;
            }
            // A normal scenario change restores the Test caption and resets the tester if one is
            // given; null is allowed.
            btnTestDb.Content = DefaultTestDbButtonText;
            if (databaseBackupTester != null)
            {
                databaseBackupTester.Reset();
            }
            EnforceSelectedTestScenario(newScenario);
        }

        /// <summary>
        /// Applies the new scenario change
        /// </summary>
        public void EnforceSelectedTestScenario(SysreportComposerDbTestScenario newScenario)
        {
            currentTestScenario = newScenario;
            EnforceSelectedTestScenario();
        }

        /// <summary>
        ///applies scenario selection
        /// </summary>
        public void EnforceSelectedTestScenario()
        {
            //initial text based on radio button
            string description = "";
            // A value with no case, such as UnknownStep, leaves the description empty and the
            // buttons and path controls unchanged.
            switch (currentTestScenario)
            {
                case SysreportComposerDbTestScenario.AutoShare:
                    description =
                        "Automatically create a share to place a database backup, this share will be accessible to Mirage only, and will be deleted after the task finishes.";
                    // The path box and label are visible only for SpecifyLocation and
                    // BackupManually, the two scenarios that use a path.
                    txtDbSharePath.Visibility = System.Windows.Visibility.Hidden;
                    lblDbSharePath.Visibility = System.Windows.Visibility.Hidden;
                    testRadioButtons[0].IsChecked = true;
                    break;
                case SysreportComposerDbTestScenario.AutoShareEveryone:
                    description =
                        "Automatically create a share to place a database backup, this share will be accessible to everyone, and will be deleted after the task finishes.";
                    txtDbSharePath.Visibility = System.Windows.Visibility.Hidden;
                    lblDbSharePath.Visibility = System.Windows.Visibility.Hidden;
                    testRadioButtons[1].IsChecked = true;
                    break;
                case SysreportComposerDbTestScenario.SpecifyLocation:
                    description =
                        "Specify the full file path to place the temporary database backup. Both Mirage and the database servers must have access to this path.";
                    testRadioButtons[2].IsChecked = true;
                    txtDbSharePath.Visibility = System.Windows.Visibility.Visible;
                    lblDbSharePath.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SysreportComposerDbTestScenario.BackupManually:
                    description =
                        "Specify the full file path. The user should manually backup the database to this file.";
                    testRadioButtons[3].IsChecked = true;
                    txtDbSharePath.Visibility = System.Windows.Visibility.Visible;
                    lblDbSharePath.Visibility = System.Windows.Visibility.Visible;
                    break;
                case SysreportComposerDbTestScenario.DoNotBackup:
                    description = "Do not backup the database.\nThis option is not recommended for optimal support from EvteTo";
                    testRadioButtons[4].IsChecked = true;
                    txtDbSharePath.Visibility = System.Windows.Visibility.Hidden;
                    lblDbSharePath.Visibility = System.Windows.Visibility.Hidden;
                    break;
            }
            scenarioDescription.Text = description;
        }
        
        /// <summary>
        /// returns the current db scenerio based on radio buttons
        /// </summary>
        public SysreportComposerDbTestScenario GetDbScenario()
        {
            // The first checked button wins; with none checked the result is UnknownStep.
            if (testRadioButtons[0].IsChecked == true)
                return SysreportComposerDbTestScenario.AutoShare;
            if (testRadioButtons[1].IsChecked == true)
                return SysreportComposerDbTestScenario.AutoShareEveryone;
            if (testRadioButtons[2].IsChecked == true)
                return SysreportComposerDbTestScenario.SpecifyLocation;
            if (testRadioButtons[3].IsChecked == true)
                return SysreportComposerDbTestScenario.BackupManually;
            if (testRadioButtons[4].IsChecked == true)
                return SysreportComposerDbTestScenario.DoNotBackup;
            return SysreportComposerDbTestScenario.UnknownStep;
        }

        /// <summary>
        /// Forwards to the next test-scenario
        /// </summary>
        public void NextTest()
        {
            // Enum arithmetic: for example, AutoShare plus one gives AutoShareEveryone.
            this.currentTestScenario = this.currentTestScenario + 1;
            EnforceSelectedTestScenario(this.currentTestScenario);
        }
        
        /// <summary>
        /// Forwards to the next test-scenario
        /// </summary>
        /// <remarks>It may not always be reasonable to move to the next test-scenario, we should then offer a retry to user</remarks>
        public void NextTestBecauseOfFailure()
        {
            // For example, a failure under AutoShare moves to AutoShareEveryone, and one under
            // AutoShareEveryone moves to SpecifyLocation. Both set the Next Test caption; later
            // scenarios keep their place and show Retry.
            if (this.currentTestScenario < SysreportComposerDbTestScenario.SpecifyLocation)
            {
                isTestFailed = true;
                btnTestDb.Content =  NextTestDbButtonText;
                NextTest();
            }
            else
            {
                btnTestDb.Content = RetryTestDbButtonText;
            }
        }
}
}
