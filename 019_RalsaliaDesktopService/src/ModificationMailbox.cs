/*
 * Collects file-change hints. A worker runs every 1000 ms and pulls all queued messages from the
 * driver's hint pipe into a hint bank. Callers take hints out through WithdrawMail or PeekMail,
 * which drain the pipe first so nothing already queued is missed. Paths passed to Add go into the
 * same bank. The pipe and bank are shared between the worker and callers, and the drain is guarded
 * by processHintsLock. Overflow of the pipe is only checked on HandleHints passes, and an overflow
 * switches the container to light scan mode.
 */
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class ModificationMailbox : IModificationMailbox
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(ModificationMailbox));
        private readonly IEventLogger eventLogger = T.Self.GetEventLogger();
        private IHintPipe pipe;
        private IHintBank hintBank;
        private IWorkerThread workerThread;
        /// <summary>
        /// Serializes ProcessHints, so one thread's fetch from the pipe and its add to the bank are
        /// never interleaved with another thread's fetch and add.
        /// </summary>
        private object processHintsLock = new object();

        public ModificationMailbox()
        {
            this.pipe = T.Self.CreateHintPipe();
            //pipe connect to the modification queue
            this.pipe.Connect("\\MirageNewHintPort");
            this.hintBank = T.Self.CreateHintBank();
            this.logger.Debug("Service connected to driver");
            // Created last because HandleHints uses both the pipe and the bank. The 1000 is the
            // interval in milliseconds, the same parameter NotifierThread fills from its
            // IntervalMs settings.
            this.workerThread = T.Self.CreateWorkerThread(this.HandleHints, 1000);
        }

        public void Abort(bool graceful)
        {
            this.logger.Debug("Stopping");
            if (this.workerThread != null)
            {
                this.workerThread.Abort(graceful);
            }

            // A graceful stop drains the pipe one last time and checks for overflow before the
            // pipe is disposed below. A non-graceful stop leaves whatever is still queued in the
            // driver unread.
            if (graceful)
            {
                // If we are stopping gracefuly, we want to copy all hints from the driver.
                this.HandleHints();
            }

            // Disconnect from the modification queue.
            this.pipe.Dispose();
        }

        public HintsAndRenames WithdrawMail()
        {
            // Draining first means the withdrawn batch includes every hint the driver had queued
            // up to this call, not just those the worker already moved.
            this.ProcessHints();
            return this.hintBank.Withdraw();
        }

        public HintsAndRenames PeekMail()
        {
            this.ProcessHints();
            return this.hintBank.Peek();
        }

        /// <summary>
        /// Neither this nor Rollback drains the pipe; they act only on the bank's own record of the
        /// last withdrawal.
        /// </summary>
        public void DismissLastWithdraw()
        {
            this.hintBank.Dismiss();
        }

        public void Rollback()
        {
            this.hintBank.Rollback();
        }

        public void HandleHints()
        {
            // copy all hint messages from the driver.
            this.ProcessHints();

            // Check if the hint box was overflowed.
            this.CheckHintOverflow();
        }

        public void Add(IEnumerable<string> legacyHints, IEnumerable<string> remoldHints)
        {
            List<Hint> hints = this.CreateHintList(legacyHints, DriverConstants.HintType.MR_HINT_TYPE_LEGACY);
            hints.AddRange(this.CreateHintList(remoldHints, DriverConstants.HintType.MR_HINT_TYPE_LEGACY));
            this.hintBank.Add(hints);
        }

        private List<Hint> CreateHintList(IEnumerable<string> paths, DriverConstants.HintType hintType)
        {
            List<Hint> hints = new List<Hint>();
            // A null sequence yields an empty list, so Add accepts null for either argument.
            if (paths != null)
            {
                foreach (string path in paths)
                {
                    hints.Add(this.CreateHint(path, hintType));
                }
            }

            return hints;
        }

        private Hint CreateHint(string path, DriverConstants.HintType hintType)
        {
            // Hints built here from plain paths always carry a file id of zero.
            ulong fileId = 0;
            return new Hint(path, hintType, fileId);
        }

        private void ProcessHints()
        {
            ICollection<Hint> messages;
            using (Synchronizer sync = new Synchronizer(this.processHintsLock))
            {
                messages = this.pipe.GetAllMessages();
                this.hintBank.Add(messages);
            }
        }

        private void CheckHintOverflow()
        {

            // Only reached from HandleHints, so WithdrawMail and PeekMail never trigger the
            // overflow event or the scan-mode change.
            if (this.pipe.Overflowed())
            {
                this.eventLogger.Log(System.Diagnostics.EventLogEntryType.Information, EventCodes.MajorCode.MODIFICATION_QUEUE_OVERFLOW, EventCodes.MinorCode.NONE, "");
                this.logger.WarnFormat("Modification queue overflowed - setting needboot.");
                T.Self.GetContainer().SetLightScanMode();
            }
        }
    }
}
