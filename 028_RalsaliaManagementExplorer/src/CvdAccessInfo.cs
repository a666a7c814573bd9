/*
 * Holds the result of validating access to one CVD: the CVD itself, the user's SID and profile
 * info, and the list of CVDs that apply to the request. Its identity depends only on the CVD.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.UserProfiles;

namespace Ralsalia.Management.Explorer
{
	public class CvdAccessInfo
	{
		public Pvd Cvd { get; private set; }
		public string UserSid { get; private set; }
		public UserProfileInfo ProfileInfo { get; private set; }
		public IList<Pvd> AllCvds { get; private set; }

		/// <summary>
		/// With no list given, AllCvds becomes a one-element array holding just cvd.
		/// </summary>
		public CvdAccessInfo(Pvd cvd, string userSid, UserProfileInfo info)
			:this(cvd, userSid, info, new[]{cvd})
		{
		}

		public CvdAccessInfo(Pvd cvd, string userSid, UserProfileInfo info, IList<Pvd> allCvds)
		{
			Cvd = cvd;
			UserSid = userSid;
			ProfileInfo = info;
			AllCvds = allCvds;
		}

		/// <summary>
		/// Only Cvd is compared, so two instances for the same CVD with different users or profiles
		/// count as equal.
		/// </summary>
		public bool Equals(CvdAccessInfo other)
		{
			if (ReferenceEquals(null, other))
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			return Equals(other.Cvd, Cvd);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			if (obj.GetType() != typeof (CvdAccessInfo))
			{
				return false;
			}
			return Equals((CvdAccessInfo) obj);
		}

		public override int GetHashCode()
		{
			// Returns 0 for a null Cvd, which matches Equals, since two null CVDs compare equal
			// there.
			return Cvd == null ? 0 : Cvd.GetHashCode();
		}
	}
}
