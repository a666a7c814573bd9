/*
 * Builds the license keys to show for a capture, one for each key name found in the container
 * characteristics, prefilled from a previous layer version where one matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    public static class LiceneKeyDefaultHelper
    {
        /// <summary>
        /// Null names give null, and an empty list gives an empty list. Each name takes the first
        /// previous key with an equal, case-sensitive name, and its name, license and description
        /// are copied. Unmatched names get a key with only the name. For example, names A and B
        /// with a previous A=L1 give A carrying L1 and B blank.
        /// </summary>
        public static IList<LicenseKey> GetKeys(IEnumerable<string> keysFromCharacteristics, IEnumerable<LicenseKey> previousLicenseKeys)
        {
            if (keysFromCharacteristics == null)
            {
                return null;
            }

            IList<LicenseKey> keys = new List<LicenseKey>();

            foreach (var keyFromCharacteristic in keysFromCharacteristics)
            {
                var previousKey = previousLicenseKeys == null
                                      ? null
                                      : previousLicenseKeys.FirstOrDefault(x => x.Name.Equals(keyFromCharacteristic));
                keys.Add(previousKey == null
                    ? new LicenseKey { Name = keyFromCharacteristic }
                    : new LicenseKey
                            {
                                Name = previousKey.Name,
                                License = previousKey.License,
                                Description = previousKey.Description
                            });
            }
            return keys;

        }
    }
}
