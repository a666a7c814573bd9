using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Management;
using System.Security.Permissions;
using System.Linq;

namespace SysreportComposer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly SysreportComposerStepper stepper;
        private readonly SysreportComposerValidator validator;
        private readonly SysreportComposerDbTestEnforcer dbTestEnforcer;
        private readonly SysreportComposerSummaryCoordinator summaryCoordinator;
        private Dictionary<SysreportComposerTesterType, SysreportComposerTester> testers;
        private Dictionary<SysreportComposerTesterType, Label> testStatusLabels;

        public MainWindow()
        {
            InitializeComponent();

            SysreportComposerEliminator eliminator = new SysreportComposerEliminator(Application.Current);
            ValidateMirageDirectoryExists(eliminator);

            // The summary coordinator is built first because both the stepper and the scheduling
            // and collect logics take it. The day check boxes are passed in Monday-to-Sunday
            // order.
            summaryCoordinator = new SysreportComposerSummaryCoordinator(
                txtSummaryBox,
                new List<CheckBox>(new CheckBox[] { chkScheduleMonday, chkScheduleTuesday, chkScheduleWednesday,
                    chkScheduleThursday, chkScheduleFriday, chkScheduleSaturday, chkScheduleSunday }),
                txtScheduleHour, txtScheduleMinute, cmbSysreportLevel,
                txtFtpPath, txtFtpUsername, txtFtpPassword, txtMirageUsername, txtMiragePassword, txtCustomerName,
                txtDbFilePath, chkScheduleAutoSysreport);

            stepper = new SysreportComposerStepper(parentContainer, eliminator, btnPreviousStep, btnNextStep,
                summaryCoordinator);

            validator = new SysreportComposerValidator();

            // The radio buttons are passed in the same order as the
            // SysreportComposerDbTestScenario values used by the Checked handlers below.
            dbTestEnforcer = new SysreportComposerDbTestEnforcer(
                new RadioButton[] { radAutoShare, radAutoShareEveryone, radSpecifyFolder, radBackupManually,
                    radDoNotBackup },
                    txtDbScenarioDescription,
                    lblDbFilePath,
                    txtDbFilePath,
                    btnTestDbBackup);

            // Testers are created last because every tester takes dbTestEnforcer, which must
            // already be assigned. The test logics also read the summary coordinator and the text
            // boxes set up above.
            CreateTesters();
        }

        private void ValidateMirageDirectoryExists(SysreportComposerEliminator eliminator)
        {
            // The whole tool needs the management server directory from the settings. If it is
            // missing, the user is told and the application is ended through the eliminator before
            // any helper objects are built.
            if(!Directory.Exists(Properties.Settings.Default.MiragePath))
            {
                MessageBox.Show("Mirage management server directory not found\n" +
                    "Please run this tool from the Mirage management server", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Whether Kill returns before the rest of the constructor runs depends on the
                // eliminator. The code below does not rely on the directory existing.
                eliminator.Kill();
            }
        }
        /// <summary>
        /// Creates all the instances of testers for each step.
        /// 
        /// This function delegates the work of creating each Logic instance (for each step)
        /// and also delegates the creation of all the instances of testers.
        /// 
        /// It also creates a mapping that maps each type of step and it's corresponding status
        /// label, so that it will be easier for programmatically modify the label based on the
        /// current step.
        /// </summary>

        private void CreateTesters()
        {
            // Each test logic is created before its tester so that the tester can be given the
            // logic. Every SysreportComposerTesterType except None gets exactly one tester. Adding
            // a second tester of the same type would throw.
            testers = new Dictionary<SysreportComposerTesterType, SysreportComposerTester>();
            ISysreportComposerLogic basicSettingsTestLogic = CreateBasicSettingsTestLogic();
            ISysreportComposerLogic ftpTestLogic = CreateFTPTestLogic();
            ISysreportComposerLogic dbTestLogic = CreateDbTestLogic();
            ISysreportComposerLogic scheduleTestLogic = CreateScheduleTestLogic();
            ISysreportComposerLogic collectTestLogic = CreateCollectSysreportTestLogic();

            CreateBasicSettingsTester(basicSettingsTestLogic);
            CreateFtpTester(ftpTestLogic);
            CreateDbTester(dbTestLogic);
            CreateScheduleTester(scheduleTestLogic);
            CreateCollectSysreportTester(collectTestLogic);

            // These labels are the same ones given to the testers. ValidateCurrentTestSuccessful
            // reads the result of a test back from its label, so the two must stay paired. Looking
            // up a type with no entry, such as None, would throw.
            testStatusLabels = new Dictionary<SysreportComposerTesterType, Label>()
            {
                { SysreportComposerTesterType.Basic, lblTestBasicStatus },
                { SysreportComposerTesterType.Ftp, lblTestFtpStatus },
                { SysreportComposerTesterType.Db, lblTestDbStatus },
                { SysreportComposerTesterType.Schedule, lblScheduleStatus },
                { SysreportComposerTesterType.Collect, lblCollectStatus },
            };
        }

        /// <summary>
        /// Creates an instance of SysreportComposerTester for a Basic Settings test.
        /// </summary>
        /// <param name="basicSettingsTestLogic">The logic that is used for the basic setting
        /// test (SysreportComposerBasicSettingsTestLogic)</param>

        private void CreateBasicSettingsTester(ISysreportComposerLogic basicSettingsTestLogic)
        {
            // All testers share the Previous and Next buttons and the one DB test enforcer. Each
            // tester gets its own step grid, status image, label and output box.
            testers.Add(SysreportComposerTesterType.Basic, new SysreportComposerTester(btnPreviousStep, 
                btnNextStep, grdBasicSettings, imgTestBasicStatus, lblTestBasicStatus, txtTestBasicSettingsOutput, 
                basicSettingsTestLogic, dbTestEnforcer));
        }

        /// <summary>
        /// Creates an instance of SysreportComposerTester for a ftp test.
        /// </summary>
        /// <param name="ftpTestLogic">The logic that is used for the ftp setting
        /// test (SysreportComposerFtpTestLogic)</param>

        private void CreateFtpTester(ISysreportComposerLogic ftpTestLogic)
        {
            testers.Add(SysreportComposerTesterType.Ftp, new SysreportComposerTester(btnPreviousStep,
                btnNextStep, grdFtpSettings, imgTestFtpStatus, lblTestFtpStatus, txtTestFtpOutput,
                ftpTestLogic, dbTestEnforcer));
        }

        /// <summary>
        /// Creates an instance of SysreportComposerTester for a Db settings test.
        /// </summary>
        /// <param name="dbTestLogic">The logic that is used for the db setting
        /// test (SysreportComposerDbTestLogic)</param>

        private void CreateDbTester(ISysreportComposerLogic dbTestLogic)
        {
            testers.Add(SysreportComposerTesterType.Db, new SysreportComposerTester(btnPreviousStep,
                btnNextStep, grdDbSettings, imgTestDbStatus, lblTestDbStatus, txtTestDbOutput, 
                dbTestLogic, dbTestEnforcer));
        }

        /// <summary>
        /// Creates an instance of SysreportComposerTester for a Scheduling settings test.
        /// </summary>
        /// <param name="scheduleTestLogic">The logic that is used for the scheduling setting
        /// test (SysreportComposerSchedulingLogic)</param>

        private void CreateScheduleTester(ISysreportComposerLogic scheduleTestLogic)
        {
            testers.Add(SysreportComposerTesterType.Schedule, new SysreportComposerTester(btnPreviousStep,
                btnNextStep, grdScheduling, imgScheduleStatus, lblScheduleStatus, txtScheduleOutput,
                scheduleTestLogic, dbTestEnforcer));
        }

        /// <summary>
        /// Creates an instance of SysreportComposerTester for a Collect Sysreport test.
        /// </summary>
        /// <param name="collectTestLogic">The logic that is used for the collect sysreport setting
        /// test (SysreportComposerCollectSysreportLogic)</param>

        private void CreateCollectSysreportTester(ISysreportComposerLogic collectTestLogic)
        {
            testers.Add(SysreportComposerTesterType.Collect, new SysreportComposerTester(btnPreviousStep,
                btnNextStep, grdCollectSysreport, imgCollectStatus, lblCollectStatus, txtCollectOutput,
                collectTestLogic, dbTestEnforcer));
        }

        /// <summary>
        /// Creates an instance of SysreportComposerBasicSettingsTestLogic, which is a testing logic for
        /// the basic setting step
        /// </summary>
        /// <returns>An instance of SysreportComposerBasicSettingsTestLogic (type ISysreportComposerLogic)</returns> 

        private ISysreportComposerLogic CreateBasicSettingsTestLogic()
        {
            return new SysreportComposerBasicSettingsTestLogic(txtMirageUsername, txtMiragePassword);
        }

        /// <summary>
        /// Creates an instance of SysreportComposerFtpTestLogic, which is a testing logic for
        /// the ftp step
        /// </summary>
        /// <returns>An instance of SysreportComposerFtpTestLogic (type ISysreportComposerLogic)</returns> 

        private ISysreportComposerLogic CreateFTPTestLogic()
        {
            return new SysreportComposerFtpTestLogic(txtCustomerName);
        }

        /// <summary>
        /// Creates an instance of SysreportComposerSchedulingLogic, which is a testing logic for
        /// the scheduling step
        /// </summary>
        /// <returns>An instance of SysreportComposerSchedulingLogic (type ISysreportComposerLogic)</returns> 

        private ISysreportComposerLogic CreateScheduleTestLogic()
        {
            return new SysreportComposerSchedulingLogic(summaryCoordinator);
        }

        /// <summary>
        /// Creates an instance of SysreportComposerDbTestLogic, which is a testing logic for
        /// the database settings step
        /// </summary>
        /// <returns>An instance of SysreportComposerDbTestLogic (type ISysreportComposerLogic)</returns> 

        private ISysreportComposerLogic CreateDbTestLogic()
        {
            return new SysreportComposerDbTestLogic(txtMirageUsername, txtMiragePassword, txtDbFilePath, dbTestEnforcer);
        }

        /// <summary>
        /// Creates an instance of SysreportComposerCollectSysreportLogic, which is a testing logic for
        /// the collect Sysreport step
        /// </summary>
        /// <returns>An instance of SysreportComposerCollectSysreportLogic (type ISysreportComposerLogic)</returns> 

        private ISysreportComposerLogic CreateCollectSysreportTestLogic()
        {
            return new SysreportComposerCollectSysreportLogic(summaryCoordinator, chkScheduleAutoSysreport);
        }

        private void txtMirageUsername_Loaded(object sender, RoutedEventArgs e)
        {
            // The service username is filled in when the text box loads. The explanation text and
            // the error label are handed over so the helper can report when the username cannot be
            // found.
            SysreportComposerUtils.SetMirageServiceUsername(txtMirageUsername, txtBasicSettingsExplanation, lblServiceUsernameError);
        }

        private void ftpConfigBorder_Loaded(object sender, RoutedEventArgs e)
        {
            // The FTP fields are filled from the saved settings each time the border loads. This
            // overwrites whatever was typed into them before.
            txtFtpPath.Text = Properties.Settings.Default.FTPPath;
            txtFtpUsername.Text = Properties.Settings.Default.FTPUsername;
            txtFtpPassword.Text = Properties.Settings.Default.FTPPassword;
        }

        /// <summary>
        /// This function toggles the visibility of the hidden Database scenarios' radio buttons.
        /// Normally they are not visible.
        /// This is because the customer should not use these scenarios and they are still
        /// supported in case something goes wrong with the usual choices, or if the customer
        /// will decide otherwise.
        /// This is one of the Advanced features
        /// </summary>
        /// 
        /// <param name="sender">The element that fired the event</param>
        /// <param name="e">The event args</param>

        private void wndIntroduction_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Alt+D shows the two hidden database scenarios. Only the left Ctrl and left Alt
            // keys are checked, so the right-hand modifiers do not trigger it. Pressing the
            // combination again hides them.
            if(e.Key == Key.D && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftAlt))
            {
                // Each button is toggled on its own state rather than set from a shared flag. Both
                // start Hidden in the XAML, so they stay in step as long as nothing else changes
                // just one of them.
                radBackupManually.Visibility = radBackupManually.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
                radDoNotBackup.Visibility = radDoNotBackup.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private void cmbSysreportLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tooltip follows the chosen report level. A level not listed here leaves the
            // previous tooltip in place.
            switch (SysreportComposerUtils.ExtractSysreportLevel(cmbSysreportLevel))
            {
                case SysrpeortComposerSysreportType.Full:
                    cmbSysreportLevel.ToolTip = "Full Sysreport (Recommended) - Includes verbose Mirage data, " +
                                    "local logs, logs from the other Mirage servers, database backup, internal Mirage files, etc.";
                    break;
                case SysrpeortComposerSysreportType.Medium:
                    cmbSysreportLevel.ToolTip = "Medium Sysreport - Includes verbose Mirage data, local logs, all internal Mirage history files";
                    break;
                case SysrpeortComposerSysreportType.Logs:
                    cmbSysreportLevel.ToolTip = "Logs only Sysreport - Includes only the local Mirage logs and a small amount of internal files";
                    break;
                default: break;
            }
        }

        /// <summary>
        /// This function returns a list of controls that are needed for the validation.
        /// </summary>
        /// <param name="step">The step (SysreportComposerSteps) to return the controls for validation to.</param>
        /// <returns>
        /// A list that consists of the controls needed for validation,
        /// based on the current step.
        /// </returns>

        public List<Control> GetControlsNeededForValidation(SysreportComposerSteps step)
        {
            // The steps that return an empty list have no fields to check. Validation for them
            // depends only on how the validator handles the step itself.
            switch (step)
            {
                case SysreportComposerSteps.Introduction:
                    return new List<Control>();
                case SysreportComposerSteps.Agreement:
                    return new List<Control>(new Control[] { chkAgreement });
                case SysreportComposerSteps.BasicSettings:
                    return new List<Control>(new Control[] { txtCustomerName, txtMirageUsername, txtMiragePassword });
                case SysreportComposerSteps.FTPSettings:
                    return new List<Control>(new Control[] { txtFtpPath, txtFtpUsername, txtFtpPassword });
                case SysreportComposerSteps.DatabaseSettings:
                    // The scenario description container is checked together with the file path,
                    // so the validator can see which database scenario is active.
                    return new List<Control>(new Control[] { txtDbFilePath, lblDbScenarioDescriptionContainer });
                case SysreportComposerSteps.Scheduling:
                    // The scheduling checkbox comes first in the list, so the validator has it
                    // ahead of the hour, the minute and the days.
                    return new List<Control>(new Control[] {
                        chkScheduleAutoSysreport, txtScheduleHour, txtScheduleMinute, chkScheduleMonday, chkScheduleTuesday,
                        chkScheduleWednesday, chkScheduleThursday, chkScheduleFriday, chkScheduleSaturday, chkScheduleSunday });
                case SysreportComposerSteps.Summary:
                    return new List<Control>();
                case SysreportComposerSteps.UnknownStep:
                    return new List<Control>();
                default:
                    return new List<Control>();
            }
        }

        /// <summary>
        /// This functions uses the validator to validate the current steps.
        /// It gets the current step using the function SysreportComposerUtils.GetCurrentStep,
        /// and gathers the list of controls that should be checked.
        /// If the validation fails, the function returns false.
        /// </summary>
        /// 
        /// <returns>
        /// A boolean value - true if the validation succeeds.
        /// </returns>

        private bool ValidateCurrentStep()
        {
            // The step is read from the tab control's current position, so this checks whatever
            // tab is shown, not the step the caller intends.
            SysreportComposerSteps currentStep = SysreportComposerUtils.GetCurrentStep(parentContainer);
            bool stepIsValid = validator.Validate(currentStep, GetControlsNeededForValidation(currentStep));
            if (!stepIsValid)
            {
                return false;
            }

            return true;
        }

        private bool ValidateCurrentTestSuccessful(SysreportComposerTesterType currentTest)
        {
            // Success is read from the status label text rather than stored as a flag. Any change
            // to what the tester writes there must keep the validator's check working.
            bool testWasSussecssful = validator.ValidateTestSuccessful(testStatusLabels[currentTest]);
            if(!testWasSussecssful)
            {
                return false;
            }

            return true;
        }

        private void txtScheduleHour_LostFocus(object sender, RoutedEventArgs e)
        {
            // The hour is corrected when focus leaves the box, so a value out of range is fixed
            // before validation or scheduling reads it.
            SysreportComposerUtils.FixHourValue(txtScheduleHour);
        }

        private void txtScheduleMinute_LostFocus(object sender, RoutedEventArgs e)
        {
            SysreportComposerUtils.FixMinuteValue(txtScheduleMinute);
        }

        /// <summary>
        /// This function determines what happens when the user clicks the "Next" button.
        /// It first validates the current step, then (if the step has a test, and it's an auto-test)
        /// checks if the test has already been run succesfully. If it has not (and, on the scheduling
        /// step, the automatic sysreport checkbox is not unchecked), the test is run as if the "Test"
        /// button was pressed. Otherwise the stepper moves on to the next step.
        /// </summary>
        /// 
        /// <param name="sender">The element that fired the event</param>
        /// <param name="e">The event args</param>

        private void btnNextStep_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateCurrentStep())
            {
                return;
            }

            SysreportComposerTesterType currentTest = SysreportComposerUtils.GetCurrentTest(parentContainer);
            // Only steps that have a test and count as auto-running take this branch, and only
            // while that test's status label does not yet show success. On the Scheduling step the
            // test is run only when the automatic sysreport checkbox is not unchecked (a null
            // IsChecked counts as checked). With the box cleared, Next just moves on, so turning
            // scheduling off never requires a scheduling run.
            if (currentTest != SysreportComposerTesterType.None && SysreportComposerUtils.IsAutoRunningTest(currentTest)
                && !ValidateCurrentTestSuccessful(currentTest) && (currentTest != SysreportComposerTesterType.Schedule ||
                chkScheduleAutoSysreport.IsChecked != false))
            {
                // Running the test replaces moving on, so a failing or unrun auto-test keeps the
                // wizard on this step. The user has to press Next again once the status label
                // reports success.
                testers[currentTest].Run();
            }
            else
            {
                stepper.NextStep();
            }
        }

        private void btnPreviousStep_Click(object sender, RoutedEventArgs e)
        {
            stepper.PreviousStep();
        }

        private void btnTestBasicSettings_Click(object sender, RoutedEventArgs e)
        {
            // Every Test button checks the fields of the current step first. A test never runs on
            // input that fails validation.
            if (!ValidateCurrentStep())
            {
                return;
            }

            testers[SysreportComposerTesterType.Basic].Run();
        }

        private void btnTestFtp_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateCurrentStep())
            {
                return;
            }

            testers[SysreportComposerTesterType.Ftp].Run();
        }

        private void btnTestDbBackup_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateCurrentStep())
            {
                return;
            }

            testers[SysreportComposerTesterType.Db].Run();
        }

        private void btnSchedule_Click(object sender, RoutedEventArgs e)
        {
            if(!ValidateCurrentStep())
            {
                return;
            }

            testers[SysreportComposerTesterType.Schedule].Run();
        }

        private void btnCollect_Click(object sender, RoutedEventArgs e)
        {
            if(!ValidateCurrentStep())
            {
                return;
            }

            testers[SysreportComposerTesterType.Collect].Run();
        }

        private void chkScheduleAutoSysreport_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked disables the schedule fields, since only true enables them. The
            // Agreement checkbox is wired to this same handler.
            cnvScheduling.IsEnabled = chkScheduleAutoSysreport.IsChecked == true;
        }

        private void radAutoShare_Checked(object sender, RoutedEventArgs e)
        {
            // The Checked handlers can fire while InitializeComponent is still building the
            // window, before the enforcer and testers exist. The null check skips that early call.
            // The testers dictionary is created after the enforcer, so it is filled by the time
            // this check passes.
            if (dbTestEnforcer != null)
            {
                // Choosing a scenario lets the enforcer change the description, the file path
                // field and the DB test button. It also gets the DB tester, so it can act on that
                // tester's state.
                dbTestEnforcer.EnforceSelectedTestScenario(SysreportComposerDbTestScenario.AutoShare,
                    testers[SysreportComposerTesterType.Db]);
            }
        }

        private void radAutoShareEveryone_Checked(object sender, RoutedEventArgs e)
        {
            if (dbTestEnforcer != null)
            {
                dbTestEnforcer.EnforceSelectedTestScenario(SysreportComposerDbTestScenario.AutoShareEveryone,
                    testers[SysreportComposerTesterType.Db]);
            }
        }

        private void radSpecifyFolder_Checked(object sender, RoutedEventArgs e)
        {
            if (dbTestEnforcer != null)
            {
                dbTestEnforcer.EnforceSelectedTestScenario(SysreportComposerDbTestScenario.SpecifyLocation,
                    testers[SysreportComposerTesterType.Db]);
            }
        }

        private void radBackupManually_Checked(object sender, RoutedEventArgs e)
        {
            if (dbTestEnforcer != null)
            {
                dbTestEnforcer.EnforceSelectedTestScenario(SysreportComposerDbTestScenario.BackupManually,
                    testers[SysreportComposerTesterType.Db]);
            }
        }

        private void radDoNotBackup_Checked(object sender, RoutedEventArgs e)
        {
            if (dbTestEnforcer != null)
            {
                dbTestEnforcer.EnforceSelectedTestScenario(SysreportComposerDbTestScenario.DoNotBackup,
                    testers[SysreportComposerTesterType.Db]);
            }
        }
    }
}
