/*
 * Implements the quit event interface with no behavior: a quit is never reported, waits return at
 * once, and the run methods report success with no exception and never call the given action.
 */
namespace Ralsalia.Desktop.Tee
{
  using System;
  using Ralsalia.Desktop.Common;

  public class VacantQuitEvent : IQuitEvent
  {
    public void CheckQuitEvent()
    {
    }

    public void SetQuitEvent()
    {
    }

    public bool IsQuitEventSet()
    {
      return false;
    }

    public void IgnoreQuitEventForThread(int threadId)
    {
    }

    public void ResetIgnoreQuitEvent()
    {
    }

    /// <summary>
    /// The action is not invoked, yet true is returned as if it had finished in time.
    /// </summary>
    public bool RunTillQuit(Action action, TimeSpan timeout, out Exception innerException)
    {
      innerException = null;
      return true;
    }

    public bool UnsafeRunTillQuit(Action action, TimeSpan timeout)
    {
      return true;
    }

    public void RunTillQuitThread(Action action, IAutoResetEvent doneEvent, out Exception innerException)
    {
      innerException = null;
    }

    public void WaitOnQuitEvent(TimeSpan timeout)
    {
    }

    /// <summary>
    /// Returns true without waiting on the event.
    /// </summary>
    public bool WaitTillQuit(IAutoResetEvent waitEvent, TimeSpan timeout)
    {
      return true;
    }

    public bool RunTillQuitWithPoll(Action action, TimeSpan timeout, out Exception innerException, Action pollAction, TimeSpan pollInterval)
    {
      innerException = null;
      return true;
    }
  }
}
