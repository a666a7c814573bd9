/*
 * Returns a new, empty DeviceProperties list on every call; neither argument is read.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Shims
{
    public class RootDeviceEnumerator
    {
        public static List<DeviceProperties> ListEnumRootDeviceProperties(string patchKeyPrefix, IEnumerable<string> allowedHardwareIds)
        {
            return new List<DeviceProperties>();
        }
    }
}
