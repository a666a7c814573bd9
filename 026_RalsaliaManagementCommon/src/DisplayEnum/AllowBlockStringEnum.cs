/*
 * Gives the two bool values display text: true shows as Allow and false as Block, both from
 * ManagementStrings.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class AllowBlockStringEnum : Ralsalia.Common.DisplayEnum<bool>
    {
        public AllowBlockStringEnum()
        {
            Add(true, ManagementStrings.Allow());
            Add(false, ManagementStrings.Block());
        }
    }
}
