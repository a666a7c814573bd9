/*
 * Session-required WCF contract named Teller. Through it, clients ask the desktop service to
 * upload now, to snooze for a number of milliseconds for a user, or to cancel pending I/O, either
 * all of it or only for one requesting process id. Clients can also supply credentials or check
 * web access activation for a SID, request the DesktopPolicy, and record app data before and
 * after.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
    [ServiceContract(Name = "Teller", Namespace = "Ralsalia.Desktop.Service", SessionMode = SessionMode.Required)]
    public interface ITeller
    {
        [OperationContract]
        void UploadNow();

        [OperationContract]
        void Snooze(int snoozeMs, String username);

        [OperationContract]
        void CancelPendingIo();

        [OperationContract]
        void CancelPendingIoForProcess(UInt32 requestorPid);

        [OperationContract]
        void SupplyCredentials(string sid, String userName, string password, AuthenticateType type);

        [OperationContract]
        void CheckWebAccessActivation(String sid);

        [OperationContract]
        DesktopPolicy RequestPolicy();

	    [OperationContract]
	    void RecordPreAppData();

	    [OperationContract]
	    void RecordPostAppData();
    }
}
