/*
 * Puts a System.Management ManagementObject behind IManagementObject and wraps parameter objects
 * in RealWMIObject; the wrapper owns the inner object and disposes it.
 */
using System;
using System.Management;

namespace Ralsalia.Desktop.Common {
    public class RealManagementObject : IManagementObject, IDisposable {
        private readonly ManagementObject inner;

        public RealManagementObject(ManagementObject obj) {
            inner = obj;
        }
                
        public object InvokeMethod(string methodName, object[] args)
        {
            return inner.InvokeMethod(methodName, args);
        }

        public object InvokeMethod(string methodName, IWMIObject inParams, out IWMIObject outParams)
        {
            // Passes null options, so the defaults apply, and returns the ReturnValue property
            // that WMI places in a method's output parameters.
            outParams = new RealWMIObject(inner.InvokeMethod(methodName, inParams.GetInner(), null));
            return outParams.GetPropertyValue("ReturnValue");
        }

        public IWMIObject GetMethodParameters(string methodName)
        {
            return new RealWMIObject(inner.GetMethodParameters(methodName));
        }

        public object GetPropertyValue(string key)
        {
            return inner.GetPropertyValue(key);
        }

        public static RealManagementObject CreateObject(ManagementScope scope, string path)
        {
            // Binds to the object at path within scope, using default options.
            return new RealManagementObject(new ManagementObject(scope, new ManagementPath(path), null));
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
} 
