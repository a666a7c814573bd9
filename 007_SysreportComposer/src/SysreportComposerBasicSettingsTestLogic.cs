/*
 * Checks the Mirage credentials by running the CLI `testCLI` command against localhost on a
 * background worker. Run reads the user name and password from the WPF controls on the calling
 * thread and hands them to BasicSettingsTest through the worker argument. The worker starts the
 * process, waits for it to exit, reads all of its standard output, and throws if that output lacks
 * "OK". A BackgroundWorker passes such an exception to the completion handler as its Error.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace SysreportComposer
{
    internal class SysreportComposerBasicSettingsTestLogic : ISysreportComposerLogic
    {
        private readonly TextBox txtUserName;
        private readonly PasswordBox txtPassword;

        public SysreportComposerBasicSettingsTestLogic(TextBox txtUserName, PasswordBox txtPassword)
        {
            this.txtUserName = txtUserName;
            this.txtPassword = txtPassword;
        }

        public BackgroundWorker Run(ProgressChangedEventHandler progressAction,
                                           RunWorkerCompletedEventHandler completeAction)
        {
            // The controls are read here, before the worker starts, because WPF controls may only
            // be touched on the thread that owns them.
            var settingsTestArguments = new BasicSettingsTestArguments
            {
                UserName = txtUserName.Text,
                Password = txtPassword.Password
            };

            return SysreportComposerLogicRunner.Start(BasicSettingsTest, progressAction, completeAction,
                                                      settingsTestArguments);
        }

        private void BasicSettingsTest(object rawObject, DoWorkEventArgs args)
        {
            var worker = SysreportComposerLogicUtils.GetBackgroundWorker(rawObject);
            var settingsTestArguments = (BasicSettingsTestArguments)args.Argument;

            worker.ReportProgress(0, string.Format("Connecting to local Mirage service with username {0}", settingsTestArguments.UserName));
            var process = SysreportComposerLogicUtils.CreateProcessRunner(SysreportComposerLogicUtils.CliPath, "localhost -c testCLI",
                                                                          settingsTestArguments.UserName, settingsTestArguments.Password,null);
            worker.ReportProgress(20, string.Format("Executing command {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments));
            process.Start();
            worker.ReportProgress(40, "Waiting for result...");
            // Output is read only after the process exits, so the progress display shows nothing
            // from the CLI until it finishes.
            process.WaitForExit();
            var result = process.StandardOutput.ReadToEnd();

            // A plain, case-sensitive substring test: output containing "OK" anywhere passes, and
            // empty output fails.
            if (!result.Contains("OK"))
            {
                // The whole CLI output becomes the error message seen by the completion handler.
                throw new Exception(result);
            }
            
            worker.ReportProgress(100, result);
        }

        internal class BasicSettingsTestArguments
        {
            public string UserName { get; set; }
            public string Password { get; set; }
        }

    }
}
