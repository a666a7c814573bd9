using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Ralsalia.Common;


namespace Ralsalia.Management.Common
{
	[GeneratedCode("xsd", "2.0.50727.1432")]
	[Serializable]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class PermissionsListInfo
	{
		[XmlElement(Form= System.Xml.Schema.XmlSchemaForm.Unqualified)]
		private readonly Dictionary<string, bool> permissions = new Dictionary<string, bool>(); 

		public void SetPermission(string permissionName, bool permission)
		{
			if (permissions.ContainsKey(permissionName))
			{
				permissions[permissionName] = permission;
			}
			else
			{
				permissions.Add(permissionName, permission);
			}
		}

		public bool GetPermission(string permissionName)
		{
			return permissions.ContainsKey(permissionName) && permissions[permissionName];
		}

		public override bool Equals(object other)
		{
			return Equals(other as PermissionsListInfo);
		}

		public bool Equals(PermissionsListInfo other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;

			foreach (string s in RalsaliaPermissions.PermissionsNames)
			{
				bool ours, others;
				if (permissions.TryGetValue(s, out ours) != other.permissions.TryGetValue(s, out others))
					return false;
				if (!ours.Equals(others))
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			if (permissions == null) return 0;
			int hash = 17;
			foreach (string s in RalsaliaPermissions.PermissionsNames)
			{
				bool value;
				bool present = permissions.TryGetValue(s, out value);
				hash = unchecked(hash * 31 + (present ? (value ? 2 : 1) : 0));
			}
			return hash;
		}

		public override string ToString()
		{
			return String.Format("{{ {0} }}", StringUtils.EnumerableToString(permissions, ", "));
		}

		public bool SuperSetOf(PermissionsListInfo other)
		{
			if (ReferenceEquals(this, other)) return true;

			foreach (KeyValuePair<string, bool> pair in other.permissions)
			{
				if (pair.Value)
				{
					bool ours;
					if (!permissions.TryGetValue(pair.Key, out ours))
						return false;
					if (!ours)
						return false;
				}
			}
			return true;
		}

		public List<string> AllowedPermissionList()
		{
			List<string> retval = new List<string>();
			foreach (KeyValuePair<string, bool> pair in permissions)
			{
				if (pair.Value)
				{
					retval.Add(pair.Key);
				}
			}
			return retval;
		}
	}
}
