/*
 * Declares the requests a user interface passes to the teller logic: upload now, snooze for a
 * number of milliseconds, cancel pending I/O for all processes or for one, supply credentials,
 * check web-access activation, and fetch the policy.
 */
#region

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

#endregion


namespace Ralsalia.Desktop.Notification
{
	public interface ITellerLogic
	{
		void UploadNow();

		void Snooze(int snoozeMs, string username);

		void CancelPendingIo();

		void CancelPendingIoForProcess(uint requestorPid);

		/// <param name="sid">the user's sid, null if unassociated</param>
		void SupplyCredentials(string sid, string userName, string password, AuthenticateType createCvd);

		void CheckWebAccessActivation(string sid);

		DesktopPolicy RequestPolicy();
	}
}
