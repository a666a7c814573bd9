/*
 * Describes one report parameter: its name, prompt and type, whether it may be null, blank,
 * multi-valued or hidden, and its defaults and valid values.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	public class ReportingParameter
	{
		public string Name { get; set; }
		public bool Nullable { get; set; }
		public bool AllowBlank { get; set; }
		public bool MultiValue { get; set; }
		public ReportingParameterValidValue[] ValidValues { get; set; }
		public bool ValidValuesQueryBased { get; set; }
		public string[] DefaultValues { get; set; }
		public ReportingParameterType Type { get; set; }
		public string Prompt { get; set; }
		public bool Hidden { get; set; }
	}
}
