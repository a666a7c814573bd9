namespace Ralsalia.Common.DesktopUtils
{
	/// <summary>
	/// The valid types of predefined rules in the sieve.
	/// </summary>
	public enum MachineSieveType
	{
		/// <summary>
		/// Meant to prune content from a local scan.
		/// </summary>
		LocalScan,

		/// <summary>
		/// Meant to sieve content as it is uploaded.
		/// </summary>
		Upload,

		/// <summary>
		/// Meant to sieve content of BI being downloaded.
		/// </summary>
		DownloadBi,

		/// <summary>
		/// Meant to sieve content of a layer being downloaded.
		/// </summary>
		DownloadLayer,

		/// <summary>
		/// Meant to sieve content of a local restore.
		/// </summary>
		RestoreLocal,

		/// <summary>
		/// Meant to sieve content of a restore done form the server.
		/// </summary>
		RestoreServer,

		/// <summary>
		/// Meant to sieve content of a system only restore done locally.
		/// </summary>
		SystemOnlyRestoreLocal,

		/// <summary>
		/// Meant to sieve content of a system only restore done from the server.
		/// </summary>
		SystemOnlyRestoreServer,

		/// <summary>
		/// Meant selecting content not worthy of backup commonly. Currently unused.
		/// </summary>
		Infrequent,

		/// <summary>
		/// Meant to select content worthy of prioritizing for download. Currently unused.
		/// </summary>
		StreamingPriority,

		/// <summary>
		/// A special case in which some files should allow newer versions to overrule other versions.
		/// If duel versions where last updated by a local user, the chooser will select the local version.
		/// </summary>
		HighestWins,

		/// <summary>
		/// Meant to select which files types should not be hard-linked, since the NTFS hard-link library cannot handle these files.
		/// </summary>
		NonLinkable,

		/// <summary>
		/// Meant to select which files should not be override (image chosen) or not, no matter what is the local version or which is last updated.
		/// </summary>
		AlwaysOverride,

		/// <summary>
		/// Used to sieve the manifest of general user data during restore
		/// </summary>
		RestoreUserData
	}
}
