using System;
using System.Globalization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// A device and the mode it was in, kept by a task that suspends devices so it can put them
    /// back. Written as "id:mode", the form Parse reads.
    /// </summary>
    public class DeviceState
    {
        public DeviceState(ContainerId containerId, ContainerMode mode)
        {
            ContainerId = containerId;
            Mode = mode;
        }

        public ContainerId ContainerId { get; private set; }

        public ContainerMode Mode { get; private set; }

        public static DeviceState Parse(string value)
        {
            int separator = value.LastIndexOf(':');
            if (separator < 0)
            {
                throw new FormatException("Not a device state: " + value);
            }
            return new DeviceState(ContainerId.Parse(value.Substring(0, separator)),
                (ContainerMode)Enum.Parse(typeof(ContainerMode), value.Substring(separator + 1)));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", ContainerId, Mode);
        }
    }
}
