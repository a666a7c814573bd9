using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for directory users and groups. This class does not appear in the composite
    /// array, so it is used only directly.
    /// </summary>
    public class ADUsersAndGroupsElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ADUsersAndGroupsElementPropertiesStringEnum()
        {
            Add((int)ElementProperties.AdUsersAndGroups_Id, ManagementStrings.Id());
            Add((int)ElementProperties.AdUsersAndGroups_Name, ManagementStrings.Name());
			Add((int)ElementProperties.AdUsersAndGroups_DirectoryEntryName, ManagementStrings.UserName());
            Add((int)ElementProperties.AdUsersAndGroups_Sid, ManagementStrings.Sid());
            Add((int)ElementProperties.AdUsersAndGroups_Obsolete, ManagementStrings.Obsolete());
        }
    }
}
