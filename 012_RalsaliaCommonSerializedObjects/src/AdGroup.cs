/*
 * Holds a group's id, name, full name, organizational unit, full organizational unit and domain,
 * plus a collection of Container objects, and gives it value equality and ordering. Equals,
 * GetHashCode and the == and != operators compare only the five string fields. Two instances with
 * different Id or Containers still count as equal.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
	public class AdGroup : IComparable<AdGroup>
	{
		private int id;
		private string name;
		private string fullName;
		private string organizationalUnit;
		private string fullOrganizationalUnit;
		private string domain;
		private ICollection<Container> containers;

		/// <summary>
		/// Only FullName and FullOrganizationalUnit start as empty strings. The other strings stay
		/// null until set, so CompareTo throws on a fresh instance.
		/// </summary>
		public AdGroup()
		{
			fullName = "";
			fullOrganizationalUnit = "";
		}

		public virtual int Id
		{
			get { return id; }
			set { id = value; }
		}

		public virtual string Name
		{
			get { return name; }
			set { name = value; }
		}

		public virtual string FullName
		{
			get { return fullName; }
			set { fullName = value; }
		}

		public virtual string OrganizationalUnit
		{
			get { return organizationalUnit; }
			set { organizationalUnit = value; }
		}

		public virtual string FullOrganizationalUnit
		{
			get { return fullOrganizationalUnit; }
			set { fullOrganizationalUnit = value; }
		}

		public virtual string Domain
		{
			get { return domain; }
			set { domain = value; }
		}

		public virtual ICollection<Container> Containers
		{
			get { return containers; }
			set { containers = value; }
		}

		public virtual bool Equals(AdGroup other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.name, name) 
				&& Equals(other.fullName, fullName) 
				&& Equals(other.organizationalUnit, organizationalUnit) 
				&& Equals(other.fullOrganizationalUnit, fullOrganizationalUnit) 
				&& Equals(other.domain, domain);
		}
		
		/// <summary>
		/// Weights the three comparisons so Name dominates: the Name result times 100, the
		/// OrganizationalUnit result times 10, and the Domain result times 1. For example, if names
		/// are equal, the OU compares as -1 and the domain as 1, the result is -10 + 1 = -9. Throws
		/// if other is null, or if this instance's Name, OrganizationalUnit or Domain is null.
		/// </summary>
		public virtual int CompareTo(AdGroup other)
		{
			return Name.CompareTo(other.Name) * 100 + OrganizationalUnit.CompareTo(other.OrganizationalUnit) * 10 + Domain.CompareTo(other.Domain);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The check is for the exact type, so an instance of a subclass never equals an
			// AdGroup here.
			if (obj.GetType() != typeof (AdGroup)) return false;
			return Equals((AdGroup) obj);
		}

		public override int GetHashCode()
		{
			// Mixes the same five fields Equals compares by multiplying by 397 and XORing. Null
			// fields contribute 0, and unchecked lets the multiplication wrap instead of throwing.
			unchecked
			{
				int result = (name != null ? name.GetHashCode() : 0);
				result = (result*397) ^ (fullName != null ? fullName.GetHashCode() : 0);
				result = (result*397) ^ (organizationalUnit != null ? organizationalUnit.GetHashCode() : 0);
				result = (result*397) ^ (fullOrganizationalUnit != null ? fullOrganizationalUnit.GetHashCode() : 0);
				result = (result*397) ^ (domain != null ? domain.GetHashCode() : 0);
				return result;
			}
		}

		public static bool operator ==(AdGroup left, AdGroup right)
		{
			// Static object.Equals deals with nulls on either side before calling the override.
			return Equals(left, right);
		}

		public static bool operator !=(AdGroup left, AdGroup right)
		{
			return !Equals(left, right);
		}

		public override string ToString()
		{
			return string.Format("Id: {0}, Name: {1} ({2}), OU: {3} ({4}), Domain: {5}", id, name, fullName, organizationalUnit, fullOrganizationalUnit, domain);
		}
	}
}
