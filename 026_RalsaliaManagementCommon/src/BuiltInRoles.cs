using System;


namespace Ralsalia.Management.Common
{
	/// <summary>
	/// Roles combine bitwise, so every value must be a distinct power of two. For example,
	/// Administrator | WebImageManager gives 9.
	/// </summary>
	[Flags]
	[Serializable]
	public enum BuiltInRoles
	{
		/// <summary>
		/// Zero means no role is held. HasFlag(None) is always true, so test for it by comparing
		/// for equality instead.
		/// </summary>
		None = 0,

		Administrator = 1,
		WebHelpDesk = 2,
		WebProtectionManager = 4,
		WebImageManager = 8,
		TrustpointAdministrator = 16,
	}

}
