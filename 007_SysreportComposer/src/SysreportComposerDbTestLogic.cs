/*
 * Checks that a database backup can be produced for the chosen scenario. Run captures the backup
 * path, the scenario and the credentials on the UI thread. DbTest sets the backup environment
 * variable for that scenario and returns early for DoNotBackup. Otherwise it runs the tools
 * executable with a BackupDatabase command targeting a test output file and streams the tool's
 * output as progress. The file's existence counts as success, and the file is then deleted. The
 * worker field is set at the start of DbTest and read by SafeLogAction and SetEnvironmentVariable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;

namespace SysreportComposer
{
    /// <summary>
    /// Class to test DB backup functions
    /// </summary>
    public class SysreportComposerDbTestLogic : ISysreportComposerLogic
    {
        private readonly TextBox txtDbFilePath;
        private readonly TextBox txtMirageUserName;
        private readonly PasswordBox txtMiragePassword;
        private readonly SysreportComposerDbTestEnforcer dbTestEnforcer;
        /// <summary>
        /// Assigned at the start of DbTest; SetEnvironmentVariable reports through it, so it must
        /// be set first.
        /// </summary>
        private BackgroundWorker worker;

        public SysreportComposerDbTestLogic(TextBox txtMirageUserName, PasswordBox txtMiragePassword, TextBox txtDbFilePath, 
                                            SysreportComposerDbTestEnforcer dbTestEnforcer)
        {
            this.txtDbFilePath = txtDbFilePath;
            this.dbTestEnforcer = dbTestEnforcer;
            this.txtMirageUserName = txtMirageUserName;
            this.txtMiragePassword = txtMiragePassword;
        }

        public BackgroundWorker Run(ProgressChangedEventHandler progressAction,
                                           RunWorkerCompletedEventHandler completeAction)
        {
            var arguments = new DbTestArguments
            {
                FilePath = ConstructDbFilePath(),
                DbTestScenario = dbTestEnforcer.GetDbScenario(),
                UserName = txtMirageUserName.Text,
                Password = txtMiragePassword.Password
            };

            return SysreportComposerLogicRunner.Start(DbTest, progressAction, completeAction, arguments);
        }

        /// <summary>
        /// Trims a trailing backslash from the typed folder before the backup file name is
        /// appended, so a folder typed with or without it gives the same path.
        /// </summary>
        private string ConstructDbFilePath()
        {
            return SysreportComposerUtils.TrimTrailingBackslash(txtDbFilePath.Text) + SysreportComposerUtils.dbBackupFileName;
        }

        private void DbTest(object rawObject, DoWorkEventArgs args)
        {
            worker = SysreportComposerLogicUtils.GetBackgroundWorker(rawObject);
            var arguments = (DbTestArguments)args.Argument;
            // Runs before the DoNotBackup early return, so that scenario still sets its variable
            // value.
            SetDbBackupEnvironmentVariable(arguments);
            
            string outputFile = SysreportComposerLogicUtils.DbTestOutputFile();
            var commandArguments = ConstructCommandArguments(outputFile);
            if (arguments.DbTestScenario == SysreportComposerDbTestScenario.DoNotBackup)
            {
                worker.ReportProgress(100, "No need to run test...");
                return;
            }
            var process = SysreportComposerLogicUtils.CreateProcessRunner(SysreportComposerLogicUtils.ToolsPath, commandArguments, arguments.UserName, arguments.Password, SafeLogAction);

            worker.ReportProgress(20, string.Format("Executing command {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments));
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            worker.ReportProgress(40, "Waiting for result...");
            // The exit code is not read; the file check below alone decides the outcome.
            process.WaitForExit();
            worker.ReportProgress(85, "Looking for backup file..");

            // A missing file throws here, ending the worker with an error before cleanup.
            CheckSuccess(outputFile);

            worker.ReportProgress(90, "Backup file found at " + outputFile);
            worker.ReportProgress(100, "Cleaning up...");
            // A deletion failure throws after 100 has been reported, so the run can show full
            // progress and still complete with an error.
            RemoveFile(outputFile);
        }

        private void RemoveFile(string outputFile)
        {
            try
            {
                File.Delete(outputFile);
            }
            catch (Exception e)
            {
                // The message carries the deletion error text.
                throw new Exception(string.Format("Error: Backup file could not be removed: {1}\nPlease remove the file manually.", outputFile, e.Message));
            }
        }

        private void CheckSuccess(string outputFile)
        {
            // File.Exists also returns false for a path that cannot be accessed, which is reported
            // the same way as a missing file.
            if (!File.Exists(outputFile))
                throw new Exception("Error: The backup file does not exist at target!");
        }

        /// <summary>
        /// Same pattern as the output handler of the sysreport collection: it skips null or empty
        /// lines, reports the rest at 20, and swallows any exception.
        /// </summary>
        private void SafeLogAction(object rawObject, DataReceivedEventArgs dataReceivedEventArgs)
        {
            try
            {
                if(worker==null)
                    return;
                if(String.IsNullOrEmpty(dataReceivedEventArgs.Data))
                    return;
                worker.ReportProgress(20,dataReceivedEventArgs.Data+Environment.NewLine);
            }
            catch
            {}
        }

        private void SetDbBackupEnvironmentVariable(DbTestArguments arguments)
        {
            // Maps each scenario to the variable's value; an unmatched value such as UnknownStep
            // sets nothing and leaves the variable as it was.
            switch (arguments.DbTestScenario)
            {
                case SysreportComposerDbTestScenario.AutoShare:
                    SetEnvironmentVariable("AutoShare");
                    break;
                case SysreportComposerDbTestScenario.AutoShareEveryone:
                    SetEnvironmentVariable("ShareToEveryone");
                    break;
                case SysreportComposerDbTestScenario.SpecifyLocation:
                    SetEnvironmentVariable(arguments.FilePath);
                    break;
                case SysreportComposerDbTestScenario.BackupManually:
                    // BackupManually sends the user's file path prefixed with "copyfrom:".
                    SetEnvironmentVariable("copyfrom:" + arguments.FilePath);
                    break;
                case SysreportComposerDbTestScenario.DoNotBackup:
                    SetEnvironmentVariable("DoNotBackup");
                    break;
                default:
                    break;
            }
          
        }

        private void SetEnvironmentVariable(string value)
        {
            var environmentVariableSetMessage = string.Format("Setting environment variable {0} to {1}",
                                                              SysreportComposerLogicUtils.dbBackupEnvironmentVariable,
                                                              value);

            worker.ReportProgress(0, environmentVariableSetMessage);
            SysreportComposerLogicUtils.SetEnvironmentVariable(value);
        }

        /// <summary>
        /// For example: BackupDatabase "&lt;server folder&gt;" "&lt;output file&gt;". Both values
        /// are quoted so paths with spaces stay single arguments.
        /// </summary>
        private string ConstructCommandArguments(string outputFile)
        {
            return string.Format("BackupDatabase \"{0}\" \"{1}\"", SysreportComposerLogicUtils.MirageManagementServerFolder(), outputFile);
        }

        internal class DbTestArguments
        {
            public string FilePath { get; set; }
            public SysreportComposerDbTestScenario DbTestScenario { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }

    }
}
