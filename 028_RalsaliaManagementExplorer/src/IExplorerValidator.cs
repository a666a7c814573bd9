/*
 * Declares the check that a user may browse a CVD, returning its access info.
 */
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Explorer
{
	public interface IExplorerValidator
	{
		CvdAccessInfo ValidateCvdIsWebAccessible(User user, PvdId pvdId, CvdAccessType accessType, ServerEventMajorCode failureCode);
	}
}
