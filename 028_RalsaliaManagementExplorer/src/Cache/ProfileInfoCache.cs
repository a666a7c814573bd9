/*
 * Caches lists of extended user profile info per Cvd id and image version in a size-bounded LRU
 * cache. Each entry's weight is a size that the caller supplies. Get returns null on a miss and
 * logs whether it hit. Add stores an empty list in place of null, so a later Get for that key is a
 * hit rather than a miss. The nested key class gives value equality over the Cvd id and version,
 * so keys built fresh for each lookup find earlier entries.
 */
using System.Collections.Generic;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer.Cache
{
	public class ProfileInfoCache : IProfileInfoCache
	{
		public const uint DefaultMaxSizeInMBs = 20;

		private static readonly ILogger logger = LogFactory.GetLogger(typeof(ProfileInfoCache));

		private readonly SimpleLruCache<ProfileInfoKey, List<ExtendedUserProfileInfo>> profileLruCache;

		public ProfileInfoCache(uint maxSizeInMBs)
		{
			// The budget is in bytes, so the default 20 MB gives 20 * 1024 * 1024 = 20,971,520.
			profileLruCache = new SimpleLruCache<ProfileInfoKey, List<ExtendedUserProfileInfo>>(maxSizeInMBs * 1024 * 1024, CounterNames.ExplorerManifestLruCacheSize);
		}

		public List<ExtendedUserProfileInfo> Get(PvdId cvdId, ImageVersion version)
		{
			var result = profileLruCache.Get(new ProfileInfoKey(cvdId, version));

			if (result == null)
			{
				logger.TraceFormat("Profiles for Cvd {0} and version {1} were not found in the cache", cvdId, version);
			}
			else
			{
				logger.TraceFormat("Profiles for Cvd {0} and version {1} were found in the cache", cvdId, version);
			}

			return result;
		}

		/// <summary>
		/// The size is cast to uint for the cache weight, so a negative size would wrap to a very
		/// large value.
		/// </summary>
		public void Add(PvdId cvdId, ImageVersion version, List<ExtendedUserProfileInfo> profileInfos, int size)
		{
			logger.TraceFormat("Adding Profiles for Cvd {0} and version {1} to the cache", cvdId, version);

			if (profileInfos == null)
			{
				// Storing an empty list keeps the entry from looking like a miss, because the
				// cache signals a miss with null.
				profileInfos = new List<ExtendedUserProfileInfo>();
			}

			profileLruCache.Add(new ProfileInfoKey(cvdId, version), profileInfos, (uint)size);
		}

		/// <summary>
		/// Composite key for the LRU cache. Two keys match when both their Cvd ids and their
		/// versions are equal.
		/// </summary>
		class ProfileInfoKey : System.IEquatable<ProfileInfoKey>
		{
			private readonly PvdId cvdId;

			private readonly ImageVersion version;

			public ProfileInfoKey(PvdId cvdId, ImageVersion version)
			{
				this.cvdId = cvdId;
				this.version = version;
			}

			public PvdId CvdId
			{
				get
				{
					return cvdId;
				}
			}

			public ImageVersion Version
			{
				get
				{
					return version;
				}
			}

			public bool Equals(ProfileInfoKey other)
			{
				if (ReferenceEquals(null, other)) return false;
				if (ReferenceEquals(this, other)) return true;

				// Both parts are compared with object.Equals, so a null part equals only another
				// null part.
				return Equals(other.cvdId, cvdId) && Equals(other.version, version);
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(null, obj)) return false;
				if (ReferenceEquals(this, obj)) return true;
				// The check requires the exact type, so an instance of a subclass never equals a
				// ProfileInfoKey.
				if (obj.GetType() != typeof(ProfileInfoKey)) return false;
				return Equals((ProfileInfoKey)obj);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					// The Cvd id hash is multiplied by 397 and XORed with the version hash.
					// Unchecked lets the multiplication wrap instead of throwing, and a null part
					// would throw here.
					return (cvdId.GetHashCode() * 397) ^ version.GetHashCode();
				}
			}
		}
	}
}
