/*
 * Collects into a case-insensitive set the string data of every REG_SZ value named Service that
 * VisitKey reaches under DriverDatabase\DriverPackages of the given root. Duplicates collapse, and
 * the key callback is null, so only values are inspected.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class Win8CriticalServices
    {
        public HashSet<string> CriticalServices { get; private set; }        
        
        public static HashSet<string> GetCriticalServices(string loadedMergedSystemRootPath)
        {
            return new Win8CriticalServices(loadedMergedSystemRootPath).CriticalServices;
        }

        public Win8CriticalServices(string loadedMergedSystemRootPath)
        {
            CriticalServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string driverPackages = PathUtils.FullPath(loadedMergedSystemRootPath, @"DriverDatabase\DriverPackages");
            Action<string, INativeKey> onKeyVisited = null;
            T.Self.VisitKey(driverPackages, onKeyVisited, OnValueVisited);
        }

        public void OnValueVisited(string keyPath, NativeRegistryValue value)
        {
            // Values of any other type are ignored even when named Service.
            if (value.type != Common.Constants.REG_SZ)
            {
                return;
            }

            if (value.name.Equals("Service", StringComparison.OrdinalIgnoreCase))
            {
                CriticalServices.Add(NativeRegistryValue.AsString(value));
            }
        }
    }
}
