using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace SysreportComposer
{
    /// <summary>
    /// Registers (or replaces) the scheduled task that collects the sysreport on the chosen days
    /// and time, run as the Mirage service account.
    /// </summary>
    public class SysreportComposerSchedulingLogic : ISysreportComposerLogic
    {
        private readonly SysreportComposerSummaryCoordinator summaryCoordinator;

        public SysreportComposerSchedulingLogic(SysreportComposerSummaryCoordinator summaryCoordinator)
        {
            this.summaryCoordinator = summaryCoordinator;
        }

        public BackgroundWorker Run(ProgressChangedEventHandler progressAction, RunWorkerCompletedEventHandler completeAction)
        {
            // The controls are read here on the UI thread.
            var arguments = new SchedulingArguments
            {
                Days = summaryCoordinator.ScheduledDays.Aggregate((DaysOfTheWeek)0, (days, day) => days | (DaysOfTheWeek)(1 << (int)day)),
                Time = new TimeSpan(int.Parse(summaryCoordinator.TxtScheduleHour.Text), int.Parse(summaryCoordinator.TxtScheduleMinute.Text), 0),
                Command = SysreportComposerLogicUtils.CreateSysreportCommand(),
                CommandArguments = summaryCoordinator.GetSysreportCommandArguments(),
                UserName = summaryCoordinator.TxtMirageUsername.Text,
                Password = summaryCoordinator.TxtMiragePassword.Password
            };
            return SysreportComposerLogicRunner.Start(Schedule, progressAction, completeAction, arguments);
        }

        private void Schedule(object rawObject, DoWorkEventArgs args)
        {
            var worker = SysreportComposerLogicUtils.GetBackgroundWorker(rawObject);
            var arguments = (SchedulingArguments)args.Argument;

            worker.ReportProgress(10, string.Format("Scheduling task {0} on {1} at {2}", SysreportComposerLogicUtils.scheduledTaskName,
                                                    arguments.Days, arguments.Time));
            using (var ts = new TaskService())
            {
                TaskDefinition definition = ts.NewTask();
                definition.RegistrationInfo.Description = "Collects the Mirage management server sysreport";
                definition.Triggers.Add(new WeeklyTrigger(arguments.Days) { StartBoundary = DateTime.Today + arguments.Time });
                definition.Actions.Add(new ExecAction(arguments.Command, arguments.CommandArguments,
                                                      SysreportComposerLogicUtils.MirageManagementServerFolder()));
                ts.RootFolder.RegisterTaskDefinition(SysreportComposerLogicUtils.scheduledTaskName, definition,
                    TaskCreation.CreateOrUpdate, arguments.UserName, arguments.Password, TaskLogonType.Password);
            }
            worker.ReportProgress(100, "Task scheduled.");
        }

        internal class SchedulingArguments
        {
            public DaysOfTheWeek Days { get; set; }
            public TimeSpan Time { get; set; }
            public string Command { get; set; }
            public string CommandArguments { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }
    }
}
