/*
 * Tells whether a user session with the given id exists.
 */
#region

using System.Management;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

#endregion

namespace Ralsalia.Desktop.Service
{
	public interface ISessionManager
	{
		bool IsUserSessionExists(uint sessionId);
	}
}
