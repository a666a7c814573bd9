#region

using System;
using Microsoft.Win32;
using Ralsalia.Desktop.Tee;

#endregion

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Disposing closes the underlying key.
    /// </summary>
    public interface IRegistryKey : IDisposable, IRegistryKeyValueEditor
    {
        /// <summary>
        /// Retrieves the specified value as an object.
        /// </summary>
        /// <param name="valueName">
        /// The value to retrieve.
        /// </param>
        /// <returns>
        /// null if the value doesn't exist, the objects value
        /// otherwise.
        /// </returns>
        object GetValueAsObject(string valueName);

        /// <summary>
        /// valueKind sets the stored type whatever type the object has.
        /// </summary>
        void SetValue(string valueName, object value, RegistryValueKind valueKind);

        string[] GetValueNames();

        /// <summary>
        /// If throwOnMissingValue is false, a missing value is ignored.
        /// </summary>
        void DeleteValue(string valueName, bool throwOnMissingValue);
    }
}
