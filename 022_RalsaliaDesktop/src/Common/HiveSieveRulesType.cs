namespace Ralsalia.Desktop.Common
{
	/// <summary>
	/// The types of the hive sieves.
	/// </summary>
	public enum HiveSieveRulesType
	{
		/// <summary>
		/// In BI apply automatically this will enable the "don't bring only values related to apps" mode
		/// </summary>
		BiApply,

		/// <summary>
		/// In layer apply automatically this will enable the "don't bring only values related to apps" mode
		/// </summary>
		LayerApply,

		/// <summary>
		/// In layer capture automatically this will enable the "don't delete values without base" mode
		/// </summary>
		LayerCapture,

		/// <summary>
		/// In COCATO capture automatically this will enable the "don't delete values without base" mode
		/// </summary>
		CocatoCapture
	}
}
