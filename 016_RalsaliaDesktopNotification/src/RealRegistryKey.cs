/*
 * Wraps Microsoft.Win32.RegistryKey behind IRegistryKey and IRegistryKeyValueEditor, and converts
 * between raw registry values and NativeRegistryValue. The static OpenSubKey throws
 * RealRegistryKeyException when the key is missing. Once built, the wrapper owns the key and
 * closes it in Dispose. The typed GetValue and SetValue handle only string, expand-string, binary,
 * DWORD and multi-string kinds.
 */
using System;
using System.Windows.Forms;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Notification
{
	/// <summary>
	/// Overrides both Message and ToString to return only the given text, so ToString omits the
	/// type name and stack trace.
	/// </summary>
	public class RealRegistryKeyException : Exception
	{
		private readonly string message;

		public override string Message => message;

		public RealRegistryKeyException(string message)
		{
			this.message = message;
		}

		public override string ToString()
		{
			return message;
		}
	}

	public class RealRegistryKey : IRegistryKey, IDisposable, IRegistryKeyValueEditor
	{
		private readonly Microsoft.Win32.RegistryKey key;

		public static IRegistryKey OpenSubKey(Microsoft.Win32.RegistryKey root, string path, bool writable)
		{
			Microsoft.Win32.RegistryKey registryKey = root.OpenSubKey(path, writable);
			if (registryKey == null)
			{
				// For example, path Software\X under HKEY_CURRENT_USER gives "Failed to open
				// registry key Software\X in HKEY_CURRENT_USER".
				throw new RealRegistryKeyException($"Failed to open registry key {path} in {root}");
			}
			return new RealRegistryKey(registryKey);
		}

		/// <summary>
		/// The wrapper takes ownership of key, and Dispose closes it.
		/// </summary>
		public RealRegistryKey(Microsoft.Win32.RegistryKey key)
		{
			this.key = key;
		}

		/// <inheritdoc />
		public string[] GetValueNames()
		{
			return key.GetValueNames();
		}

		/// <inheritdoc />
		public object GetValueAsObject(string valueName)
		{
			return key.GetValue(valueName);
		}

		/// <inheritdoc />
		public void SetValue(string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind)
		{
			key.SetValue(valueName, value, valueKind);
		}

		/// <inheritdoc />
		public void DeleteValue(string valueName, bool throwOnMissingValue)
		{
			key.DeleteValue(valueName, throwOnMissingValue);
		}

		/// <inheritdoc />
		public void Dispose()
		{
			key.Close();
		}

		/// <inheritdoc />
		public NativeRegistryValue GetValue(string valueName)
		{
			object valueAsObject = GetValueAsObject(valueName);
			// A missing value returns null before GetValueKind runs, because GetValueKind throws
			// for a missing name.
			if (valueAsObject == null)
			{
				return null;
			}
			Microsoft.Win32.RegistryValueKind valueKind = key.GetValueKind(valueName);
			switch (valueKind)
			{
			case Microsoft.Win32.RegistryValueKind.Binary:
				return NativeRegistryValue.FromBinary(valueName, (byte[])valueAsObject);
			case Microsoft.Win32.RegistryValueKind.DWord:
			{
				// The registry returns a DWORD as int. The unchecked cast keeps the bits, so -1
				// becomes 4294967295.
				uint num = unchecked((uint)(int)valueAsObject);
				return NativeRegistryValue.FromDword(valueName, num);
			}
			case Microsoft.Win32.RegistryValueKind.String:
				return NativeRegistryValue.FromString(valueName, (string)valueAsObject);
			case Microsoft.Win32.RegistryValueKind.ExpandString:
				return NativeRegistryValue.FromExpandString(valueName, (string)valueAsObject);
			case Microsoft.Win32.RegistryValueKind.MultiString:
				return NativeRegistryValue.FromMultiString(valueName, (string[])valueAsObject);
			// Other kinds, such as QWord, give null just as a missing value does.
			default:
				return null;
			}
		}

		/// <inheritdoc />
		public void SetValue(NativeRegistryValue value)
		{
			object value2 = null;
			// value.type is cast to RegistryValueKind without any check on the number.
			Microsoft.Win32.RegistryValueKind valueKind = (Microsoft.Win32.RegistryValueKind)value.type;
			switch (valueKind)
			{
			case Microsoft.Win32.RegistryValueKind.String:
				value2 = NativeRegistryValue.AsString(value);
				break;
			case Microsoft.Win32.RegistryValueKind.ExpandString:
				value2 = NativeRegistryValue.AsString(value);
				break;
			case Microsoft.Win32.RegistryValueKind.Binary:
				value2 = value.data;
				break;
			case Microsoft.Win32.RegistryValueKind.DWord:
				value2 = NativeRegistryValue.AsDword(value);
				break;
			case Microsoft.Win32.RegistryValueKind.MultiString:
				value2 = NativeRegistryValue.AsMultiString(value);
				break;
			// Unsupported kinds return without writing anything and without an error.
			default:
				return;
			}
			key.SetValue(value.name, value2, valueKind);
		}

		/// <inheritdoc />
		public void DeleteValue(string valueName)
		{
			// Passes false, so deleting a value that does not exist does nothing.
			DeleteValue(valueName, false);
		}
	}
}
