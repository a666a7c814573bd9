/*
 * Builds the display-label table for Active Directory user and group element properties. The
 * constructor pairs five ElementProperties values, cast to int, with text fetched from
 * ManagementStrings at construction time, so each instance holds the labels that were current when
 * it was created.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class ADUsersAndGroupsElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public ADUsersAndGroupsElementPropertiesStringEnum()
        {
            Add((int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_ID, ManagementStrings.Id());
            Add((int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME, ManagementStrings.Name());
			Add((int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME, ManagementStrings.UserName());
            Add((int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_SID, ManagementStrings.Sid());
            Add((int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_OBSOLETE, ManagementStrings.Obsolete());
        }
    }
}
