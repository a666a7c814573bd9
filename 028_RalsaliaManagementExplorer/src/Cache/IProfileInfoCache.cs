/*
 * Declares a store of extended user profile info lists keyed by CVD id and image version; Add also
 * records a size with each entry.
 */
using System.Collections.Generic;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer.Cache
{
	public interface IProfileInfoCache
	{
		List<ExtendedUserProfileInfo> Get(PvdId cvdId, ImageVersion version);
		void Add(PvdId cvdId, ImageVersion version, List<ExtendedUserProfileInfo> profileInfos, int size);
	}
}
