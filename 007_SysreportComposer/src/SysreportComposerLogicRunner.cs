/*
 * Creates and starts a BackgroundWorker for the logic classes, attaching the work, progress and
 * completion handlers before RunWorkerAsync, and returns it to the caller.
 */
using System.ComponentModel;

namespace SysreportComposer
{
    public static class SysreportComposerLogicRunner
    {
        public static BackgroundWorker Start(DoWorkEventHandler doWorkAction,
                                             ProgressChangedEventHandler progressAction,
                                             RunWorkerCompletedEventHandler completeAction,
                                             object arguments)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += doWorkAction;
            // ReportProgress throws unless this is true, and every DoWork method passed here
            // reports progress.
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += progressAction;
            worker.RunWorkerCompleted += completeAction;

            // The arguments object arrives in the DoWork handler as DoWorkEventArgs.Argument.
            worker.RunWorkerAsync(arguments);
            return worker;
        }
     
    }
}
