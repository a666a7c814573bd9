/*
 * Maps ContainerCompositeState values to fixed English labels, keyed by the enum itself rather
 * than an int. The labels are written as literals instead of ManagementStrings calls, and unlike
 * the other status maps this class carries no Serializable attribute.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// A display string enum represents for each Enum value it's DisplayString.
    /// </summary>
    public class ContainerCompositeStateDisplayEnum : DisplayEnum<ContainerCompositeState>
    {
        public ContainerCompositeStateDisplayEnum()
        {
            Add(ContainerCompositeState.Connected, "Connected");
            Add(ContainerCompositeState.Disconnected, "Disconnected");
            Add(ContainerCompositeState.Suspended, "Suspended");
            // The two combined states join their single-state labels with " - ".
            Add(ContainerCompositeState.ConnectedSuspended, "Connected - Suspended");
            Add(ContainerCompositeState.DisconnectedSuspended, "Disconnected - Suspended");

            // This is the same count check as in the other status maps. A mismatch with
            // Values.Count throws ArgumentException from the constructor.
            if (Enum.GetValues(typeof(ContainerCompositeState)).Length != Values.Count)
                throw new ArgumentException("One of ContainerCompositeState enum name was not assigned");
        }
    }
}
