/*
 * Maps the three ProxyState members to ManagementStrings text and refuses to build when the enum
 * has more members than entries.
 */
using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class ProxyStateDisplayEnum : DisplayEnum<ProxyState>
    {
        public ProxyStateDisplayEnum()
        {
            Add(ProxyState.Enabled, ManagementStrings.ProxyStateEnabled());
            Add(ProxyState.Disabled, ManagementStrings.ProxyStateDisabled());
            Add(ProxyState.Paused, ManagementStrings.ProxyStatePaused());

            // For example, a fourth ProxyState member with no Add makes 4 differ from 3, and the
            // constructor throws ArgumentException.
            if (Enum.GetValues(typeof(ProxyState)).Length != Values.Count)
                throw new ArgumentException("One of ProxyState enum name was not assigned");
        }
    }
}
