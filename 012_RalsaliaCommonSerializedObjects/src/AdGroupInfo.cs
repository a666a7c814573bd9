/*
 * A serializable holder that stores a group's name, full name, organizational unit, full
 * organizational unit and domain as CN, FullCN, OU, FullOU and DC. Its equality and hashing cover
 * all five strings, and nulls count as matching values.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	public class AdGroupInfo
	{
		/// <summary>
		/// Each parameter maps onto one property in order. Nothing is validated, so nulls are
		/// stored as given.
		/// </summary>
		public AdGroupInfo(string name, string fullName, string organizationalUnit, string fullOrganizationalUnit, string domain)
		{
			CN = name;
			FullCN = fullName;
			OU = organizationalUnit;
			FullOU = fullOrganizationalUnit;
			DC = domain;
		}

		public string CN { get; set; }

		public string FullCN { get; set; }

		public string OU { get; set; }

		public string FullOU { get; set; }

		public string DC { get; set; }

		public bool Equals(AdGroupInfo other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// Compares DC first, then OU and FullOU, then CN and FullCN, using the strings' own
			// equality. Two nulls count as equal.
			return Equals(other.DC, DC) && Equals(other.OU, OU) && Equals(other.FullOU, FullOU) && Equals(other.CN, CN) && Equals(other.FullCN, FullCN);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof (AdGroupInfo)) return false;
			return Equals((AdGroupInfo) obj);
		}

		/// <summary>
		/// Hashes the fields in the same order Equals compares them, using 397 multiply-and-XOR
		/// steps. Null fields add 0, so equal instances hash equal.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int result = (DC != null ? DC.GetHashCode() : 0);
				result = (result*397) ^ (OU != null ? OU.GetHashCode() : 0);
				result = (result*397) ^ (FullOU != null ? FullOU.GetHashCode() : 0);
				result = (result*397) ^ (CN != null ? CN.GetHashCode() : 0);
				result = (result*397) ^ (FullCN != null ? FullCN.GetHashCode() : 0);
				return result;
			}
		}

		public static bool operator ==(AdGroupInfo left, AdGroupInfo right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(AdGroupInfo left, AdGroupInfo right)
		{
			return !Equals(left, right);
		}
	}
}
