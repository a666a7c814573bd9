namespace Management.Wpf
{
	/// <summary>
	/// An enumeration of all the rules directories which are relevant to the Wpf UI.
	/// </summary>
	public enum RuleDirectoryType
	{
		/// <summary>
		/// Representing the unprotected exclude rules directory.
		/// </summary>
		UnprotectedExclude,
		/// <summary>
		/// Representing the unprotected include rules directory.
		/// </summary>
		UnprotectedInclude,
	}
}
