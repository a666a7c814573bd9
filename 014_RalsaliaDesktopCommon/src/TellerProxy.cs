/*
 * Client for the ITeller service that wraps a WCF ClientBase channel and rebuilds it whenever a
 * call fails. Each ITeller method hands a single-attempt delegate to Timeouts.WaitFor, with 1000
 * and the configured timeoutMs. An attempt that throws logs the innermost exception, replaces the
 * proxy and channel through ResetConnection, and reports false. The next attempt then uses the new
 * channel. If WaitFor returns false, the call throws TellerException("Command timeout").
 * RequestPolicy follows the same pattern through WaitForReturn so that it can return the policy.
 */
using System;
using System.Runtime.Remoting;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
  public class TellerProxy : MarshalByRefObject, ITeller, IDisposable
  {
    readonly static ILogger logger = LogFactory.GetLogger(typeof (TellerProxy));
    /// <summary>
    /// Both fields are replaced together in ResetConnection, and activeChannel is always read from
    /// the current activeProxy.
    /// </summary>
    TellerInnerProxy activeProxy;
    ITeller activeChannel;
    readonly int timeoutMs;

    public static TellerProxy Create(int timeoutMs)
    {
      return new TellerProxy(timeoutMs);
    }
   
    /// <summary>
    /// The constructor sets this to false before opening the first connection; Dispose checks it so
    /// that closing happens only once.
    /// </summary>
    private bool disposed = true;

    public TellerProxy(int timeoutMs)
    {
      this.timeoutMs = timeoutMs;
      disposed = false;
      ResetConnection();
    }
 
    /// <summary>
    /// Closes the previous proxy before creating a new one, so each retry works on a fresh channel.
    /// </summary>
    void ResetConnection()
    {
      if (activeProxy != null)
      {
        SafeClose();
      }
      
      // This constructor reads the endpoint from configuration and does not open a connection.
      activeProxy = new TellerInnerProxy();
      activeChannel = activeProxy.BaseChannel;
    }

    public void UploadNow()
    {
      // The lambda reads activeChannel each time it runs, so an attempt made after a reset uses
      // the replacement channel, not the one that failed.
      RunRetries(() => activeChannel.UploadNow());
    }

    public void Snooze(int snoozeMs, string username)
    {
      RunRetries(() => activeChannel.Snooze(snoozeMs, username));
    }

    public void CancelPendingIo()
    {
      RunRetries(() => activeChannel.CancelPendingIo());
    }

    public void CancelPendingIoForProcess(uint requestorPid)
    {
      RunRetries(() => activeChannel.CancelPendingIoForProcess(requestorPid));
    }

    public void SupplyCredentials(string sid, string userName, string password, AuthenticateType type)
    {
      RunRetries(() => activeChannel.SupplyCredentials(sid, userName, password, type));
    }

    public void CheckWebAccessActivation(string sid)
    {
      RunRetries(() => activeChannel.CheckWebAccessActivation(sid));
    }

    /// <summary>
    /// This call needs its own path because it returns a value, which RunRetries' Action cannot
    /// carry.
    /// </summary>
    public DesktopPolicy RequestPolicy()
    {
      return RunRetriesForRequestPolicy();
    }

    public void RecordPreAppData()
    {
      RunRetries(() => activeChannel.RecordPreAppData());
    }

    public void RecordPostAppData()
    {
      RunRetries(()=> activeChannel.RecordPostAppData());
    }

    private DesktopPolicy RunRetriesForRequestPolicy()
    {
      DesktopPolicy policy;
      if ( !Timeouts.WaitForReturn(RequestPolicyOnce, 1000, timeoutMs, out policy) )
      {
        throw new TellerException ("Command timeout");
      }
      return policy;
    }

    public void RunRetries(Action action)
    {
      if ( !Timeouts.WaitFor(() => CallAction(action) , 1000 , timeoutMs))
      {
        throw new TellerException ("Command timeout");
      }
    }


    /// <summary>
    /// Turns an exception into false so that Timeouts.WaitFor sees a failed attempt rather than an
    /// error, and resets the connection before returning.
    /// </summary>
    bool CallAction(Action action)
    {
      try
      {
        action();
        return true;
      }
      catch (Exception exception)
      {
        // Only the innermost exception's message is logged, because wrapping exceptions tend to
        // hide the underlying transport error.
        logger.WarnFormat("CallActionAction {0} failed {1}", action.Method.Name, ExtractRootCause(exception).Message);
        ResetConnection();
        return false;
      }
    }

    /// <summary>
    /// Same contract as CallAction, but sets policy to null on failure because the out parameter
    /// must be assigned on every path.
    /// </summary>
    bool RequestPolicyOnce(out DesktopPolicy policy)
    {
      try
      {
        policy = activeChannel.RequestPolicy();
        return true;
      }
      catch (Exception exception)
      {
        logger.WarnFormat("RequestPolicyOnce failed, message: {0}", ExtractRootCause(exception).Message);
        ResetConnection();
        policy = null;
        return false;
      }
    }
    
    /// <summary>
    /// Follows InnerException to the end of the chain: for A wrapping B wrapping C, it returns C,
    /// and an exception with no inner one is returned as it is.
    /// </summary>
    static Exception ExtractRootCause(Exception exception)
    {
      var current = exception;
      Exception inner;
      while ((inner = current.InnerException) != null)
      {
        current = inner;
      }

      return current;
    }

      #region Implementation of IDisposable

      public void Dispose()
      {
          if (disposed)
              return;
          disposed = true;
          SafeClose();
      }

      #endregion

      /// <summary>
      /// Swallows any exception from Close. activeProxy is set to null only when Close succeeds, so
      /// a failed close leaves the old reference in place.
      /// </summary>
      void SafeClose()
      {
        try
        {
          activeProxy.Close();
          activeProxy = null;
        }
        catch (Exception) {}
      }
  }

  public class TellerInnerProxy : ClientBase<ITeller>
  {
    /// <summary>
    /// The string is the endpoint configuration name that ClientBase looks up in the application
    /// configuration.
    /// </summary>
    public TellerInnerProxy() : base("Ralsalia.Desktop.Common.ITeller") {}

    public ITeller BaseChannel
    {
      get { return Channel; }
    }
  }

  /// <summary>
  /// Thrown by TellerProxy when its calls do not succeed within the timeout.
  /// </summary>
  public  class TellerException: Exception
   {
     public TellerException()
     {}

     public TellerException(string message) : base (message)
     {}
   }
}
