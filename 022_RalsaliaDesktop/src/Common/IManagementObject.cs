using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Represents a WMI instance of a management class.
    /// </summary>
    public interface IManagementObject : IDisposable
    {
        /// <summary>
        /// Each instance must be disposed, since IManagementObject is IDisposable.
        /// </summary>
        object GetPropertyValue(string key);
        object InvokeMethod(string methodName, object[] args);
        /// <summary>
        /// Pass in-parameters built from GetMethodParameters for the same method name.
        /// </summary>
        object InvokeMethod(string methodName, IWMIObject inParams, out IWMIObject outParams);
        IWMIObject GetMethodParameters(string methodName);
    }
}
