using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for profiles, limited to id, name and description.
    /// </summary>
    public class ProfileElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ProfileElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Profile_ID, ManagementStrings.Id());
            Add((int) ElementProperties.Profile_Name, ManagementStrings.Name());
            Add((int) ElementProperties.Profile_Description, ManagementStrings.Description());
        }
    }
}
