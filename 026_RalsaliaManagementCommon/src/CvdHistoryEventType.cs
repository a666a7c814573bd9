/*
 * Six short-typed history entry kinds numbered 0 through 5; reordering renumbers them.
 */
namespace Ralsalia.Management.Common
{
	public enum CvdHistoryEventType : short
	{
		EVENT,
		AUDIT_EVENT,
		TRANSACTION_START,
		TRANSACTION_END,	
		ALARM_START,
		ALARM_END,
	}
}
