/*
 * Lists the types of every assembly loaded in the current application domain, and can skip
 * assemblies named in configuration. GetAllKosherTypesInLoadedAssemblies reads a
 * semicolon-separated list from the ignoreAssembliesOnReflection setting and drops each assembly
 * whose full name contains one of the entries. GetTypes is called only when the result is
 * enumerated, so a ReflectionTypeLoadException surfaces then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Common
{
    public static class ReflectionUtils
    {
        public static IEnumerable<Assembly> GetAllLoadedAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public static IEnumerable<Type> GetAllTypesInLoadedAssemblies()
        {
            return GetAllLoadedAssemblies()
                .SelectMany(assembly => assembly.GetTypes());
        }

        public static IEnumerable<Type> GetAllKosherTypesInLoadedAssemblies()
        {
            var nameSeparator = new[] { ';' };
            // Empty entries from doubled or trailing semicolons are dropped, because an empty
            // string would match every assembly; "Foo;;Bar;" yields Foo and Bar.
            IList<string> ignorableAssemblies = ConfigEnvironment.GetConfigString("ignoreAssembliesOnReflection", string.Empty)
                .Split(nameSeparator)
                .Where(name => !string.IsNullOrEmpty(name))
                .ToList();

            IList<Assembly> assemblys = GetAllLoadedAssemblies()
                .Where(ass => !ShouldAssemblyBeIgnored(ignorableAssemblies, ass))
                .ToList();

            return assemblys.SelectMany(ass => ass.GetTypes());
        }

        private static bool ShouldAssemblyBeIgnored(IEnumerable<string> ignorableAssemblies, Assembly assembly)
        {
           // Case-sensitive substring test, so "Foo" also skips an assembly whose full name starts
           // with "FooBar".
           return ignorableAssemblies.Any(ignorableAssembly => assembly.FullName.Contains(ignorableAssembly));
        }
    }
}
