using System.Windows.Controls;

namespace Management.Wpf
{
	/// <summary>
	/// An interface which needs to be implemented if we need to set the control with the default description/text
	/// and change its color to gray font as a reminder.
	/// </summary>
	public interface IDefaultTextControl
	{
		/// <summary>
		/// A method which provides the default text of the control.
		/// </summary>
		/// <returns>The default text as a string.</returns>
		string GetDefaultText();

		/// <summary>
		/// A method which returns the text which is currently in the control.
		/// </summary>
		/// <returns>The text as a string.</returns>
		string GetText();

		/// <summary>
		/// A method which will set the given text.
		/// </summary>
		/// <param name="value">The given text.</param>
		void SetText(string value);

		/// <summary>
		/// The control instance.
		/// </summary>
		Control Control { get; }
	}
}
