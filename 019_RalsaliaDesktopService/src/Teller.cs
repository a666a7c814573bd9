/*
 * Exposes a per-session remote endpoint whose operations log the call and then pass the request on
 * to objects obtained from T.Self: the desktop service, the stream request worker, the container
 * or T.Self itself. RequestPolicy is the only operation that returns data, and the two recording
 * operations queue their work instead of running it during the call.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Teller : ITeller
    {
       readonly ILogger logger = LogFactory.GetLogger(typeof(Teller));

        public void UploadNow()
        {
            LogBook.LogMajorInfo("Teller.UploadNow");
            T.Self.GetDesktopService().UploadNow();
        }

        public void Snooze(int snoozeMs, string username)
        {
            LogBook.LogMajorInfo("Teller.Snooze({0}) called by {1}", snoozeMs, username);
            T.Self.GetDesktopService().Snooze(snoozeMs, username);
        }

        public void CancelPendingIo()
        {
            LogBook.LogMajorInfo("Teller.CancelPendingIo");
            T.Self.GetStreamRequestWorker().CancelPendingIo();
        }

        public void CancelPendingIoForProcess(uint requestorPid)
        {
            LogBook.LogMajorInfo("Teller.CancelPendingIoForProcess {0}", requestorPid);
            T.Self.GetStreamRequestWorker().CancelPendingIoForProcess(requestorPid);
        }

        public void SupplyCredentials(string sid, string userName, string password, AuthenticateType type)
        {
            // The password is replaced by a fixed placeholder in the log text, while the real
            // value is still passed on below.
            LogBook.LogMajorInfo("Teller.SupplyCredentials {0} {1} <password> {2}", sid, userName, type);
            T.Self.SupplyCredentials(sid, userName, password, type);
        }

        public void CheckWebAccessActivation(String sid)
        {
            LogBook.LogMajorInfo("Teller.CheckWebAccessActivation {0}", sid);
            T.Self.CheckWebAccessActivation(sid);
        }

        public DesktopPolicy RequestPolicy()
        {
            LogBook.LogMajorInfo("RequestPolicy");
            var container = T.Self.GetContainer();
            // Returns null rather than throwing when no container exists yet, so callers must
            // handle a null policy.
            if (container == null) return null;
            return container.Policy;
        }

        public void RecordPreAppData() 
        {
            LogBook.LogMajorInfo("RecordPreAppData");

            // The capture runs later, whenever the desktop service's action queue reaches this
            // delegate, so the client's call returns before capturing starts and only the
            // "completed" log line marks when it finished.
            T.Self.GetDesktopService().EnqueueAction(delegate 
            {
                var recorder = new LayerRecordingOperation();
                recorder.PreAppStackCapture();
                LogBook.LogMajorInfo("RecordPreAppData - completed");
            });
        }

        public void RecordPostAppData() 
        {
            LogBook.LogMajorInfo("RecordPostAppData");

            // Same pattern as RecordPreAppData: the call returns at once and the post-app capture
            // runs later from the desktop service's action queue.
            T.Self.GetDesktopService().EnqueueAction(delegate 
            {
                var recorder = new LayerRecordingOperation();
                recorder.PostAppStackCapture();
                LogBook.LogMajorInfo("RecordPostAppData - completed");
            });
        }
    }
}
