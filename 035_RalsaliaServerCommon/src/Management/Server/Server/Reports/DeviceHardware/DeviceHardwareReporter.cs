namespace Ralsalia.Server.Common.Management.Server.Server.Reports.DeviceHardware
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    using NHibernate;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;

    /// <summary>
    /// Generate hardware device report in XML format.
    /// </summary>
    public class DeviceHardwareReporter : IReporter
    {
        /// <summary>
        /// The report name.
        /// </summary>
        private readonly string reportName;

        /// <summary>
        /// The user generating the report.
        /// </summary>
        private readonly string user;

        /// <summary>
        /// A list containing the container IDs.
        /// </summary>
        private readonly IList<ContainerId> containerIds;

        /// <summary>
        /// The creation date.
        /// </summary>
        private readonly string creationDate;

        /// <summary>
        /// The storage.
        /// </summary>
        private readonly IStorage storage = ManagementEnvironment.Storage;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceHardwareReporter" /> class.
        /// </summary>
        /// <param name="reportName">
        /// Name of the report.
        /// </param>
        /// <param name="user">
        /// The user that created the report.
        /// </param>
        /// <param name="containerIds">
        /// The container ids.
        /// </param>
        /// <param name="creationDate">
        /// The creation date.
        /// </param>
        public DeviceHardwareReporter(string reportName, string user, IList<ContainerId> containerIds, string creationDate)
        {
            this.reportName = reportName;
            this.user = user;
            this.containerIds = containerIds;
            this.creationDate = creationDate;
        }

        #region IReporter Members

        /// <summary>
        /// Creates the apps list report.
        /// </summary>
        /// <param name="fileStream">
        /// The stream used for creating the report.
        /// </param>
        /// <param name="queueStatus">
        /// The queue status.
        /// </param>
        public void CreateReport(Stream fileStream, IQueueStatus queueStatus)
        {
            // The header values are copied as given; creationDate is already a string and is
            // written without reformatting.
            var report = new DeviceHardwareReport { ReportName = this.reportName, Username = this.user, Created = this.creationDate };

            // The containers are loaded inside a storage session. The loop below reads
            // Characteristics.MachineInventory on each result, so this query must return
            // containers with those objects filled in.
            var containers = this.storage.RunQuery(session => ManagementEnvironment.GetCommonStorageOperations().GetContainersWithObjects(session, this.containerIds));

            foreach (var containerInfo in containers)
            {
                // SerialNumber is taken from MachineGUID, and Name from MachineName.
                var currentContInfo = new DeviceHardwareReport.ContainerInfo
                    {
                        ID = containerInfo.ContainerId.Id,
                        Name =
                            containerInfo.MachineName,
                        UserName = containerInfo.Username,
                        Vendor = containerInfo.MachineVendorName,
                        Version = containerInfo.MachineVersion,
                        Model = containerInfo.MachineModelName,
                        SerialNumber = containerInfo.MachineGUID
                    };

                // Characteristics, MachineInventory and HWDevices are dereferenced without checks,
                // so every returned container must carry a hardware inventory.
                var hardwareObjects = containerInfo.Characteristics.MachineInventory.HWDevices;

                foreach (var currentHW in hardwareObjects)
                {
                    // Only the class description and name of each device are kept. Devices keep
                    // their inventory order.
                    var hwInfo = new DeviceHardwareReport.HardwareInfo { ClassDescription = currentHW.ClassDescription, Name = currentHW.Name };
                    currentContInfo.HardwareInfos.Add(hwInfo);
                }

                // Containers appear in the report in the order the query returns them.
                report.ContainerInfos.Add(currentContInfo);
            }

            WriteReport(report, fileStream);
        }

        /// <summary>
        /// Gets the report param details.
        /// </summary>
        /// <returns>
        /// List of selected containers names.
        /// </returns>
        public string GetReportParamDetails()
        {
            // This describes the requested container IDs, whether or not a container was found for
            // each.
            return new ElementNameUtil(this.storage).ContainerListDetails(this.containerIds);
        }

        /// <summary>
        /// Writes the hardware device report.
        /// </summary>
        /// <param name="report">
        /// The hardware device report.
        /// </param>
        /// <param name="stream">
        /// The output stream of the report.
        /// </param>
        private static void WriteReport(DeviceHardwareReport report, Stream stream)
        {
            // The StreamWriter is neither closed nor disposed here, so fileStream stays open and
            // remains owned by the caller.
            XmlUtils.XmlSerializeObject(report, new StreamWriter(stream));
            stream.Flush();
        }

        /// <summary>
        /// Reads the report from the specified stream.
        /// </summary>
        /// <param name="stream">
        /// The stream.
        /// </param>
        /// <returns>
        /// The hardware device report.
        /// </returns>
        public static DeviceHardwareReport ReadReport(Stream stream)
        {
            // Reading back relies on XmlUtils.XmlSerializeObject producing the layout
            // XmlSerializer expects for DeviceHardwareReport.
            var serializer = new XmlSerializer(typeof(DeviceHardwareReport));
            return (DeviceHardwareReport)serializer.Deserialize(stream);
        }

        #endregion
    }
}
