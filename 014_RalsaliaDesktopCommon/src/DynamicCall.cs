/*
 * Loads an assembly from a file path and uses reflection to invoke a named method in a named
 * class, trying two conventions in turn. First it looks on the class for an interface named "I"
 * plus the method name; if found, it creates an instance of the class and calls the mapped
 * implementation on it. Otherwise it looks for a public static method with that name and calls it
 * without an instance. HasMethod runs the same two lookups without invoking anything. Lookup
 * misses are logged and end quietly, while exceptions from loading or from the invoked method
 * reach the caller.
 */
using System;
using System.Reflection;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Common
{
    public class DynamicCall
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (DynamicCall));

        public static void Call(string assemblyName, string className, string methodName, object[] parameters)
        {
            // assemblyName is a file path handed to Assembly.LoadFrom, not an assembly display
            // name.
            var assembly = Assembly.LoadFrom(assemblyName);
            if (assembly == null)
            {
                logger.WarnFormat("Call couldn't load assembly {0}", assemblyName);
                return;
            }
            MethodInfo method = GetInterfaceBasedMethod(assembly, assemblyName, className, methodName);
            object shimInstance = null;
            if (method != null)
            {
                // The interface path needs an object. Activator.CreateInstance builds one with the
                // class's public parameterless constructor, and a class without one throws.
                shimInstance = GetShimInstance(method);
            }
            else
            {
                // Fallback when no interface-based method was found: the static method is invoked
                // with shimInstance still null.
                method = GetLegacyMethod(assembly, assemblyName, className, methodName);
            }
            if (method == null)
            {
                return;
            }
            // parameters must match the target method's signature in count and types. Exceptions
            // thrown inside the called method come out wrapped in TargetInvocationException.
            method.Invoke(shimInstance, parameters);
            logger.DebugFormat("Dynamic call successful for assembly: {0} class: {1}, method: {2}, parameters: {3}", assemblyName, className, methodName, parameters);
        }

        private static object GetShimInstance(MethodInfo method)
        {
            if (method.ReflectedType == null)
            {
                logger.WarnFormat("GetShimInstance Couldn't determine reflected type, aborting");
                return null;
            }
            return Activator.CreateInstance(method.ReflectedType);
        }

        public static bool HasMethod(string assemblyName, string className, string methodName)
        {
            var assembly = Assembly.LoadFrom(assemblyName);
            if (assembly == null)
            {
                logger.WarnFormat("HasMethod couldn't load assembly {0}", assemblyName);
                return false;
            }
            return GetInterfaceBasedMethod(assembly, assemblyName, className, methodName) != null
                || GetLegacyMethod(assembly, assemblyName, className, methodName) != null;
        }

        /// <summary>
        /// Returns the public instance method if the class implements only one interface, and that interface has the method located in the interface mapping target methods.
        /// Assumption is that the instance method is being implemented by the explicit interface method.
        /// </summary>
        private static MethodInfo GetInterfaceBasedMethod(Assembly assembly, string assemblyName, string className, string methodName)
        {
            // Example: methodName "Execute" looks for an interface "IExecute" on className.
            // className must be the full type name, including its namespace, for Assembly.GetType
            // to find it.
            var interfaceName = string.Format("I{0}", methodName);   
            var type = assembly.GetType(className);
            if (type == null)
            {
                logger.TraceFormat("GetInterfaceBasedMethod couldn't get class {0} of assembly {1}", className, assemblyName);
                return null;
            }
            var @interface = type.GetInterface(interfaceName);
            if (@interface == null)
            {
                logger.VerboseFormat("GetInterfaceBasedMethod did not find interface {0} of class {1} in assembly {2}", interfaceName, className, assemblyName);
                return null;
            }
            // The interface map pairs each interface method with the class method that implements
            // it, including explicit implementations. The method name itself is not matched here;
            // only the first mapped implementation is used.
            var methodsMap = type.GetInterfaceMap(@interface);
            MethodInfo result = GetFirstMethod(methodsMap);
            if (result == null)
            {
                logger.WarnFormat("GetInterfaceBasedMethod did not find {0} of class {1} and interface {2} in assembly {3}", methodName, className, interfaceName, assemblyName);
                return null;
            }
            return result;
        }

        private static MethodInfo GetFirstMethod(InterfaceMapping methodMapping)
        {
            if (methodMapping.TargetMethods == null || methodMapping.TargetMethods.Length == 0)
            {
                logger.Warn("GetFirstMethod Interface TargetMethods is null or empty");
                return null;
            }
            // If the interface has several methods, only a warning is logged, and index 0 is still
            // returned.
            if (methodMapping.TargetMethods.Length != 1)
            {
                logger.WarnFormat("GetFirstMethod Interface TargetMethods has more than one method {0}", methodMapping.TargetMethods.Length);
            }
            return methodMapping.TargetMethods[0];
        }

        private static MethodInfo GetLegacyMethod(Assembly assembly, string assemblyName, string className, string methodName)
        {
            var type = assembly.GetType(className);
            if (type == null)
            {
                logger.TraceFormat("GetLegacyMethod couldn't get class {0} of assembly {1}", className, assemblyName);
                return null;
            }
            // With these flags, GetMethod finds only public static methods, and it throws
            // AmbiguousMatchException when the name is overloaded.
            var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            if (method == null)
            {
                logger.VerboseFormat("GetLegacyMethod did not find {0} of class {1} in assembly {2}", methodName, className, assemblyName);
                return null;
            }
            return method;
        }
    }
}
