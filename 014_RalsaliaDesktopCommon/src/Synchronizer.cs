/*
 * Disposable guard whose constructor passes the given object to T.Self.MonitorEnter and whose
 * Dispose passes it to T.Self.MonitorExit, so a using block brackets the two calls, while Wait and
 * Pulse forward the same object.
 */
namespace Ralsalia.Desktop.Common
{
  public class Synchronizer : ISynchronizer, System.IDisposable
  {
    private readonly object lockObject;

    public Synchronizer(object lockObject)
    {
      this.lockObject = lockObject;
      T.Self.MonitorEnter(lockObject);
    }

    public void Dispose()
    {
      T.Self.MonitorExit(lockObject);
    }

    public bool Wait(int msecs)
    {
      return T.Self.MonitorWait(lockObject, msecs);
    }

    public void Pulse()
    {
      T.Self.MonitorPulse(lockObject);
    }
  }
}
