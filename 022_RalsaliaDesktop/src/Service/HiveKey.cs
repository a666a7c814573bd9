/*
 * Pairs a root registry key handle with a key name.
 */
using System;

namespace Ralsalia.Desktop.Service
{
	public struct HiveKey
	{
		public IntPtr root;

		public string keyName;
	}
}
