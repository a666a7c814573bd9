/*
 * A WMI management class: invoke a method by name, or enumerate its instances.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Common
{
    public interface IManagementClass
    {
        object InvokeMethod(string method, object[] args);

        IEnumerable<IManagementObject> GetInstances();
    }
}
