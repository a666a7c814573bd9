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
		SuperUser = 32,
		MobileUser = 64,
		AppLayerManager = 128,
		SecurityManager = 256,
		Auditor = 512,
		HelpdeskManager = 1024,
		RestrictedVmAdministrator = 2048,
		RestrictedVmUser = 4096,
		/// <summary>
		/// Every role: the management console allows them all.
		/// </summary>
		All = ~None,
	}

}
