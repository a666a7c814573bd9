using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Display labels for the laptop flag of a device or layer: true is a laptop, false a desktop.
    /// </summary>
    [Serializable]
    public class MachineTypeStringEnum : DisplayEnum<bool>
    {
        public MachineTypeStringEnum()
        {
            Add(true, ManagementStrings.Laptop());
            Add(false, ManagementStrings.Desktop());
        }
    }
}
