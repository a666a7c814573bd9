/*
 * Pairs a display label with the value it stands for, both given to the constructor.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	public class ReportingParameterValidValue
	{
		public ReportingParameterValidValue(string label, string value)
		{
			Label = label;
			Value = value;
		}

		public string Label { get; set; }
		public string Value { get; set; }
	}
}
