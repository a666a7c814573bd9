/*
 * Gives bool visibility flags display text: true shows as Hidden and false as Visible, both from
 * ManagementStrings.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class InvisibleTypeStringEnum : Ralsalia.Common.DisplayEnum<bool>
    {
        public InvisibleTypeStringEnum()
        {
            Add(true, ManagementStrings.Hidden());
            Add(false, ManagementStrings.Visible());
        }
    }
}
