using System.Collections.Generic;
using System.Management;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IManagementClass over a WMI class (System.Management.ManagementClass) in the given scope.
    /// </summary>
    public class RealManagementClass : IManagementClass
    {
        private readonly ManagementClass inner;

        private RealManagementClass(ManagementClass managementClass)
        {
            inner = managementClass;
        }

        public static IManagementClass Create(string scope, string path)
        {
            return new RealManagementClass(new ManagementClass(new ManagementScope(scope), new ManagementPath(path), null));
        }

        public object InvokeMethod(string method, object[] args)
        {
            return inner.InvokeMethod(method, args);
        }

        public IEnumerable<IManagementObject> GetInstances()
        {
            foreach (ManagementObject instance in inner.GetInstances())
            {
                yield return new RealManagementObject(instance);
            }
        }
    }
}
