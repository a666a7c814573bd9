using System;
using System.Windows.Controls;
using System.Windows;

namespace Management.Wpf
{
	/// <summary>
	/// Default enumeration of text box masking options.
	/// </summary>
	public enum TextBoxMaskType
	{
		/// <summary>
		/// Any string is supported.
		/// </summary>
		Any,
		/// <summary>
		/// Restrict to an integer only.
		/// </summary>
		Integer,
		/// <summary>
		/// Restrict to a float only.
		/// </summary>
		Decimal
	}
}
