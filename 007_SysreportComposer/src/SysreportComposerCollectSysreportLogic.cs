/*
 * Starts a sysreport collection and then confirms that Mirage registered a new CollectSysreports
 * task. Run chooses between two worker methods from the checkbox. One runs an existing scheduled
 * task and the other launches the sysreport command directly. Both first record the ID of the
 * first task row in the CLI `listTasks` output as a baseline, then act. They then list up to
 * NumberOfTasksToCheck task rows and require one whose ID is above the baseline and whose name is
 * CollectSysreports. The worker field is shared state: each worker method sets it before calling
 * the helpers that report progress, and SafeLogAction reads it from process output callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Win32.TaskScheduler;


namespace SysreportComposer
{
    public class SysreportComposerCollectSysreportLogic : ISysreportComposerLogic
    {
        /// <summary>
        /// Upper bound on task rows collected by GetLastTasksRows; rows beyond this count are never
        /// examined.
        /// </summary>
        private const int NumberOfTasksToCheck = 50;
        private readonly SysreportComposerSummaryCoordinator summaryCoordinator;
        private readonly CheckBox chkScheduleAutoSysreport;
        /// <summary>
        /// Assigned at the start of each worker method; GetPrevioustaskId, GetTaskList and
        /// VerifyNewCollectSysreportTaskCreated all call ReportProgress on it, so it must be set
        /// before them.
        /// </summary>
        private BackgroundWorker worker;
        
        public SysreportComposerCollectSysreportLogic(SysreportComposerSummaryCoordinator summaryCoordinator, CheckBox chkScheduleAutoSysreport)
        {
            this.summaryCoordinator = summaryCoordinator;
            this.chkScheduleAutoSysreport = chkScheduleAutoSysreport;
        }

        public BackgroundWorker Run(ProgressChangedEventHandler progressAction, RunWorkerCompletedEventHandler completeAction)
        {
            // Every UI value, including the command arguments from the summary coordinator, is
            // captured here on the UI thread before the worker starts.
            var collectSysreportArguments = new CollectSysreportArguments
            {
                SysreportCommand = SysreportComposerLogicUtils.CreateSysreportCommand(),
                SysreportCommandArguments = summaryCoordinator.GetSysreportCommandArguments(),
                MirageUsername = summaryCoordinator.TxtMirageUsername.Text,
                MiragePassword = summaryCoordinator.TxtMiragePassword.Password
            };

            // IsChecked is a nullable bool; an indeterminate (null) checkbox counts as unchecked
            // and takes the manual path.
            if (chkScheduleAutoSysreport.IsChecked.GetValueOrDefault() == true)
            {
                return SysreportComposerLogicRunner.Start(RunAutoSysreport, progressAction, completeAction, collectSysreportArguments);
            }
            else
            {
                return SysreportComposerLogicRunner.Start(RunSysreportManually, progressAction, completeAction, collectSysreportArguments);
            }
        }
        public void RunAutoSysreport(object rawObject, DoWorkEventArgs args)
        {
            var collectSysreportArguments = (CollectSysreportArguments)args.Argument;
            worker = SysreportComposerLogicUtils.GetBackgroundWorker(rawObject);

            worker.ReportProgress(10, "Starting scheduled task " + SysreportComposerLogicUtils.scheduledTaskName);
            // The baseline is taken before the scheduled task runs, so the later check only
            // accepts a task listed with a larger ID.
            var previousTaskId = GetPrevioustaskId(collectSysreportArguments);

            using (TaskService ts = new TaskService())
            {
                var task = ts.FindTask(SysreportComposerLogicUtils.scheduledTaskName, true);
                // If no task with that name is found, nothing is started, but the pause and the
                // verification still run.
                if (task != null)
                {
                    task.Run();
                    worker.ReportProgress(50, "Waiting for schedule task to finish running...");
                    // Polls every 500 ms and keeps waiting for as long as the task reports
                    // Running.
                    while (task.State == TaskState.Running)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            // A fixed five-second pause between the task leaving the Running state and the task
            // listing.
            Thread.Sleep(5000);
            VerifyNewCollectSysreportTaskCreated(collectSysreportArguments, previousTaskId);
        }

        public void RunSysreportManually(object rawObject, DoWorkEventArgs args)
        {
            worker = SysreportComposerLogicUtils.GetBackgroundWorker(rawObject);
            var collectSysreportArguments = (CollectSysreportArguments)args.Argument;
            var previousTaskId = GetPrevioustaskId(collectSysreportArguments);


            // SafeLogAction receives each line the process writes, on both output and error
            // streams.
            var process = SysreportComposerLogicUtils.CreateProcessRunner(collectSysreportArguments.SysreportCommand,
                                                                          collectSysreportArguments.SysreportCommandArguments,
                                                                          collectSysreportArguments.MirageUsername,
                                                                          collectSysreportArguments.MiragePassword,
                                                                          SafeLogAction);

            worker.ReportProgress(20, string.Format("Executing command {0} {1}", process.StartInfo.FileName,
                                                    process.StartInfo.Arguments));
            process.Start();
            // Asynchronous reads let output lines reach SafeLogAction as progress while
            // WaitForExit blocks this thread.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            worker.ReportProgress(40, "Waiting for result...");
            process.WaitForExit();
            VerifyNewCollectSysreportTaskCreated(collectSysreportArguments,previousTaskId);
        }

        /// <summary>
        /// With no task row in the listing the baseline is 0, so any listed CollectSysreports task
        /// with a positive ID then counts as new.
        /// </summary>
        private int GetPrevioustaskId(CollectSysreportArguments arguments)
        {
            worker.ReportProgress(10, string.Format("Getting latest task ID"));
            var latestTask = GetLatestTask(arguments);
            // The raw task row, or null, is sent as the progress user state.
            worker.ReportProgress(15, latestTask);

            var prevoiusTaskdId = latestTask == null ? 0 : GetTaskId(latestTask);
            worker.ReportProgress(15, "Latest task ID is: " + prevoiusTaskdId);
            return prevoiusTaskdId;
        }

        private void VerifyNewCollectSysreportTaskCreated(CollectSysreportArguments arguments ,int previousTaskId)
        {
            worker.ReportProgress(60, "Listing last " + NumberOfTasksToCheck + " tasks...");
            var tasks = GetLatestTasks(arguments);
            // A row passes if its ID exceeds the baseline and its name is exactly
            // CollectSysreports. Both tests must hold, so an older task with that name does not
            // satisfy the check.
            var newTask = tasks.Any(task => (GetTaskId(task) > previousTaskId && GetTaskName(task) == "CollectSysreports"));
            if (!newTask)
            {
                throw new Exception("Could not find a new CollectSysreports task.");
            }

            worker.ReportProgress(100, "Found a new collect sysreport task!");
        }

        private string GetLatestTask(CollectSysreportArguments arguments)
        {
            // The process is disposed when the using block ends; the row is read completely before
            // that.
            using(var runner=GetTaskList(arguments))
                return GetLatestTaskRow(runner);
        }

        private IEnumerable<string> GetLatestTasks(CollectSysreportArguments arguments)
        {
            // GetLastTasksRows returns a filled List rather than a lazy sequence, so disposing the
            // process afterwards does not cut the result short.
            using(var runner = GetTaskList(arguments))
                return GetLastTasksRows(runner);
        }

        /// <summary>
        /// Returns the CLI process already started with its output unread; the caller owns it and
        /// must read and dispose it.
        /// </summary>
        private Process GetTaskList(CollectSysreportArguments arguments)
        {
            var getTaskProcess = SysreportComposerLogicUtils.CreateProcessRunner(SysreportComposerLogicUtils.CliPath,
                                   " localhost -c listTasks",
                                   arguments.MirageUsername, arguments.MiragePassword, null);

            worker.ReportProgress(20, string.Format("Executing command {0} {1}", getTaskProcess.StartInfo.FileName,
                                                   getTaskProcess.StartInfo.Arguments));
            getTaskProcess.Start();
            return getTaskProcess;
        }

       /// <summary>
       /// Reads lines until the first task row or the end of the stream and treats that first row
       /// as the latest task. Read errors are swallowed; for empty output the first ReadLine gives
       /// null, EndOfStream is true, and null is returned.
       /// </summary>
       private static string GetLatestTaskRow(Process runner)
        {
            string line = "";
            try
            {
                line = runner.StandardOutput.ReadLine();
                while (!IsTaskRow(line) && !runner.StandardOutput.EndOfStream)
                {
                    line = runner.StandardOutput.ReadLine();
                }
            }
            catch
            {}

            if (!IsTaskRow(line))
                return null;
            return line;
        }

        /// <summary>
        /// Collects task rows in listing order and skips other lines. The count is checked before
        /// each read, so reading stops right after the 50th row. On a read error the rows gathered
        /// so far are returned.
        /// </summary>
        private static IEnumerable<string> GetLastTasksRows(Process runner)
        {
            var lines = new List<string>();
            try
            {
                while (!runner.StandardOutput.EndOfStream)
                {
                    if (lines.Count == NumberOfTasksToCheck)
                        return lines;
                    var line = runner.StandardOutput.ReadLine();
                    if (IsTaskRow(line))
                        lines.Add(line);
                }
            }
            catch
            {
            }
            return lines;
        }

        /// <summary>
        /// Any non-null line containing "[id=" counts as a task row.
        /// </summary>
        private static bool IsTaskRow(string output)
        {
            return output != null && output.Contains("[id=");
        }
        /// <summary>
        /// Takes the text between "[id=" and the next comma. For example, "[id=17,
        /// name=CollectSysreports, ...]" gives "17, name=..." after the marker, the comma sits at
        /// index 2, and 17 is returned. A missing comma makes Substring throw, and that is rethrown
        /// as the same parse error.
        /// </summary>
        private int GetTaskId(string output)
        {
            try
            {
                int index = output.IndexOf("[id=") + 4;
                var str = output.Substring(index);
                int lastIndex = str.IndexOf(",");
                var id = str.Substring(0, lastIndex);
                int result;
                if (int.TryParse(id, out result))
                    return result;
                throw new Exception("Could not parse latest task ID");
            }
            catch (Exception)
            {
                throw new Exception("Could not parse latest task ID");
            }
        }

        /// <summary>
        /// Takes the text between "name=" and the next comma. For example, "name=CollectSysreports,
        /// state=Done" gives "CollectSysreports". A name with no comma after it throws.
        /// </summary>
        private string GetTaskName(string output)
        {
            try
            {
                int index = output.IndexOf("name=") + 5;
                var substring = output.Substring(index);
                int lastIndex = substring.IndexOf(",");
                return substring.Substring(0, lastIndex);
            }
            catch (Exception)
            {
                throw new Exception("Could not parse latest task name");
            }
        }

        /// <summary>
        /// Runs on a process output callback thread. Null or empty lines are ignored, since the
        /// stream's end arrives as null data. Any exception, including one from reporting progress,
        /// is swallowed so the callback never throws.
        /// </summary>
        private void SafeLogAction(object rawObject, DataReceivedEventArgs dataReceivedEventArgs)
        {
            try
            {
                if (worker == null)
                    return;
                if (String.IsNullOrEmpty(dataReceivedEventArgs.Data))
                    return;
                worker.ReportProgress(30, dataReceivedEventArgs.Data + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Carries the values captured on the UI thread into the worker through
        /// DoWorkEventArgs.Argument.
        /// </summary>
        internal class CollectSysreportArguments
        {
            public string SysreportCommand { get; set; }
            public string SysreportCommandArguments { get; set; }
            public string MirageUsername { get; set; }
            public string MiragePassword { get; set; }
        }
    }
}
