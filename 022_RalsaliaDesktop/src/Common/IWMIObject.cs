using System;
using System.Management;

/// <summary>
/// Wraps selected ManagementBaseObject members
/// </summary>
namespace Ralsalia.Desktop.Common
{
	/// <summary>
	/// Exposes only property access on a wrapped ManagementBaseObject; disposing the wrapper is
	/// expected to release the inner object.
	/// </summary>
	public interface IWMIObject : IDisposable
	{
		object GetPropertyValue(string key);
		void SetPropertyValue(string key, object value);

		/// <summary>
		/// Escape hatch for callers that need members this wrapper does not expose.
		/// </summary>
		ManagementBaseObject GetInner();
	}
}
