/*
 * Registers display labels for the three profile element properties, id, name and description,
 * keyed by the int value of each ElementProperties member.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class ProfileElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ProfileElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.PROFILE_ID, ManagementStrings.Id());
            Add((int) ElementProperties.PROFILE_NAME, ManagementStrings.Name());
            Add((int) ElementProperties.PROFILE_DESCRIPTION, ManagementStrings.Description());
        }
    }
}
