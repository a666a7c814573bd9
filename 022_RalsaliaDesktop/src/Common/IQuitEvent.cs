using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// The DesktopTee and DesktopHealer need to know that the user or system
    /// asked the desktop software to quit.
    /// </summary>
    public interface IQuitEvent
    {
        /// <summary>
        /// Checks to see if the quit event is set, and throws a QuitException is it is.
        /// </summary>
        void CheckQuitEvent();

        /// <summary>
        /// Notification method when the user or system wants the desktop software
        /// to shutdown as soon as possible.
        /// </summary>
        void SetQuitEvent();

        /// <summary>
        /// Returns true if the safe to quit event was set.
        /// </summary>
        bool IsQuitEventSet();

        /// <summary>
        /// Adds a thread id to the list of ignored threads, that even if the quit event is set
        /// the thread WON'T throw a quit exception.
        /// 
        /// Use this method, if that specific thread should not quit even though the quit event is
        /// set - for example in the case of the thread needing to finish it's work so that
        /// that the desktop service can quit gracefully.
        /// </summary>
        void IgnoreQuitEventForThread(Int32 threadId);

        /// <summary>
        /// Clears off the list of threads that are ignored for the quit event
        /// </summary>
        void ResetIgnoreQuitEvent();

        /// <summary>
        /// Accepts an action and timeout. The action is executed in a separate thread. If the action
        /// finishes before the timeout the method returns true. If the action fails, or an exception
        /// is thrown the method gets the exception and returns false. If the quit event is set,
        /// the method returns false. Any exceptions thrown from the action are caught until the quit event
        /// is set, then an OperationCanceledException is thrown.
        /// </summary>
        /// <param name="action">the action to perform</param>
        /// <param name="timeout">the timeout to wait for the action to finish</param>
        /// <param name="innerException">out param, gets set to null if the action succeeds, otherwise gets set to the exception
        /// thrown from the action</param>
        /// <returns>true if the action finishes before the timeout. false if the action fails, or the action times out
        /// or if the quit event is set</returns>
        Boolean RunTillQuit(Action action, TimeSpan timeout, out Exception innerException);

        /// <summary>
        /// Executes an action with a timeout while checking for quit event. Will silently ignore all exceptions and instead return
        /// a boolean result which is true if the action ended before the timeout. False otherwise.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="timeout">The timeout to wait for its end.</param>
        /// <returns>True if action succeeded and false if failed.</returns>
        Boolean UnsafeRunTillQuit(Action action, TimeSpan timeout);

        /// <summary>
        /// Unlike RunTillQuit - this chekc takes an eventhandle which will trigger when the action has been completed. The caller can't 
        /// inverse this operation (it's a one way). In this method, the result should be taken out from the innerException (an out param).
        /// <seealso cref="QuitEvent.RunTillQuit"></seealso>
        /// </summary>
        /// <param name="action">The action to execute</param>
        /// <param name="doneEvent">An event handle which will be triggered when action has completed</param>
        /// <param name="innerException">The exception which will be created for the action - if triggered.</param>
        void RunTillQuitThread(Action action, IAutoResetEvent doneEvent, out Exception innerException);

        /// <summary>
        /// Waits for the quit event on an event wait handle
        /// </summary>
        /// <param name="timeout">The timeout required to wait.</param>
        void WaitOnQuitEvent(TimeSpan timeout);

        /// <summary>
        /// Wait for user defined event object while checking for QuitEvent every small amount of time (currently 200ms, can be chaged by <see cref="QuitEvent.TickTimeOut"/>).
        /// </summary>
        /// <param name="waitEvent">The event object which will be triggered by the background thread</param>
        /// <param name="timeout">The timeout to wait for</param>
        /// <returns>True if wait has ended, false otherwise</returns>
        bool WaitTillQuit(IAutoResetEvent waitEvent, TimeSpan timeout);

        /// <summary>
        /// Accepts an action and timeout. The action is executed in a separate thread. If the action
        /// finishes before the timeout the method returns true. If the action fails, or an exception
        /// is thrown the method gets the exception and returns false. If the quit event is set,
        /// the method returns false. Any exceptions thrown from the action are caught until the quit event
        /// is set, then an OperationCanceledException is thrown.
        /// <para>
        /// During this operation, the caller will perform periodical operations on the main thread
        /// </para>
        /// </summary>
        /// <param name="action">The action to perform.</param>
        /// <param name="timeout">The timeout to wait for the action to finish</param>
        /// <param name="innerException">out param, gets set to null if the action succeeds, otherwise gets set to the exception
        /// thrown from the action</param>
        /// <returns>true if the action finishes before the timeout. false if the action fails, or the action times out
        /// or if the quit event is set</returns>
        Boolean RunTillQuitWithPoll(Action action, TimeSpan timeout, out Exception innerException,
            Action pollAction, TimeSpan pollInterval);
    }
}
