#region

using Microsoft.Win32;

#endregion

namespace Ralsalia.Desktop.Tee
{
	public interface IRegistryKeyValueEditor
	{
		/// <summary>
		/// Retrieves the type of the specified value.
		/// </summary>
		/// <param name="valueName">
		/// The value to retrieve the type of.
		/// </param>
		/// <returns>
		/// The type of the value.
		/// </returns>
		/// <remarks>
		/// The returned type will only be valid for the values set by the SetValue method.
		/// Values set by external processes may have a different type, i.e. a DWORD value
		/// might be returned as REG_SZ.  Use GetValueAsObject and determine the type
		/// from the returned object.
		/// </remarks>
		RegistryValueKind GetValueKind(string valueName);

		/// <summary>
		/// Retrieves the specified value.
		/// </summary>
		/// <param name="valueName">
		/// The value to retrieve.
		/// </param>
		/// <returns>
		/// null if the value doesn't exist, a string otherwise.
		/// </returns>
		/// <remarks>
		/// Should the value have the wrong type a casting execption will be thrown.
		/// </remarks>
		string GetValue(string valueName);

		/// <summary>
		/// Retrieves the specified value.
		/// </summary>
		/// <param name="valueName">
		/// The value to retrieve.
		/// </param>
		/// <param name="defaultValue">
		/// The default value to return if the specified value doesn't exist.
		/// </param>
		/// <returns>
		/// defaultValue if the value doesn't exist, a string otherwise.
		/// </returns>
		/// <remarks>
		/// Should the value have the wrong type a casting execption will be thrown.
		/// </remarks>
		string GetValue(string valueName, string defaultValue);

		/// <summary>
		/// Retrieves the specified value.
		/// </summary>
		/// <param name="valueName">
		/// The value to retrieve.
		/// </param>
		/// <returns>
		/// -1 if the value doesn't exist, a int otherwise.
		/// </returns>
		/// <remarks>
		/// Should the value have the wrong type a casting execption will be thrown.
		/// </remarks>
		int GetValue(string valueName, int defaultValue);

		/// <summary>
		/// Overloads store REG_SZ and REG_DWORD, which GetValueKind can report reliably.
		/// </summary>
		void SetValue(string valueName, string value);

		void SetValue(string valueName, int value);
	}
}
