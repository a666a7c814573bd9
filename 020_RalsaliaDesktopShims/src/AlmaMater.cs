/*
 * Tells whether a prepared software hive belongs to this same machine. It compares the MachineId
 * in the running service's volatile configuration with the MachineId value stored under the
 * service's key in that hive. A missing identifier on either side gives false, so only two
 * present, identical strings count as a match.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class AlmaMater
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AlmaMater));
        
        public static bool SameMachineIdentifier(String futureSoftwareHive)
        {
            String localMachineIdentifier = T.Self.GetVolatileConfiguration().GetStringValue("MachineId");
            String futureMachineIdentifier = GetFutureMachineIdentifier(futureSoftwareHive);
            logger.InfoFormat("Local machine identifier {0}, future machine identifier {1}", localMachineIdentifier, futureMachineIdentifier);
            if (localMachineIdentifier == null)
            {
                return false;
            }
            if (futureMachineIdentifier == null)
            {
                return false;
            }

            // String == is an ordinal, case-sensitive comparison, so identifiers that differ only
            // in case do not match.
            return localMachineIdentifier == futureMachineIdentifier;
        }

        private static String GetFutureMachineIdentifier(String futureSoftwareHive)
        {
            const Win32Defs.RegSAM FlushedKey = Win32Defs.RegSAM.Read | Win32Defs.RegSAM.Read;

            String localSoftwarePath = PathUtils.FullPath(futureSoftwareHive, "\\Ralsalia\\Mirage Desktop Service");

            using (INativeKey srvKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, localSoftwarePath, FlushedKey))
            {
                NativeRegistryValue value = srvKey.GetValue("MachineId");
                // The raw registry value is converted to a string for the comparison in
                // SameMachineIdentifier.
                return NativeRegistryValue.AsString(value);
            }
        }
    }
}
