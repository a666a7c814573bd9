using System.Collections.Generic;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.DeviceHardware
{
    /// <summary>
    /// The hardware device report as it is written to XML: the devices' identity and, for each,
    /// its hardware devices.
    /// </summary>
    public class DeviceHardwareReport
    {
        public DeviceHardwareReport()
        {
            ContainerInfos = new List<ContainerInfo>();
        }

        public string ReportName { get; set; }

        public string Username { get; set; }

        public string Created { get; set; }

        public List<ContainerInfo> ContainerInfos { get; set; }

        public class ContainerInfo
        {
            public ContainerInfo()
            {
                HardwareInfos = new List<HardwareInfo>();
            }

            public long ID { get; set; }

            public string Name { get; set; }

            public string UserName { get; set; }

            public string Vendor { get; set; }

            public string Version { get; set; }

            public string Model { get; set; }

            public string SerialNumber { get; set; }

            public List<HardwareInfo> HardwareInfos { get; set; }
        }

        public class HardwareInfo
        {
            public string ClassDescription { get; set; }

            public string Name { get; set; }
        }
    }
}
