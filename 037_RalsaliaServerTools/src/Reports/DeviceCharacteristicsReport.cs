/*
 * Writes a CSV summary of device characteristics fetched from a server. It connects through the
 * admin API, pages through all valid containers and fetches each one's characteristics. A first
 * pass collects the union of characteristic names and the largest fixed drive count to lay out the
 * header. A second pass writes one row per container, with values in header order and six columns
 * per drive. Both passes enumerate the same lazy sequence, so the server is queried again for the
 * second pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources;

namespace Ralsalia.Server.Tools.Reports
{
    [DevTool("Analysis", "Summary and breakdown of device characteristics")]
    public class DeviceCharacteristicsReport
    {
        private IAdminApi adminApi;
        StreamWriter output;
        private IEnumerable<KeyValuePair<ContainerInfo, ContainerCharacteristics>> containersAndCharacteristics;
        private HashSet<string> characteristicNames;
        private int maxDriveCount;

        /// <summary>
        /// args[0] is the server address and args[1] is the output file path. StreamWriter creates
        /// or overwrites that file.
        /// </summary>
        public DeviceCharacteristicsReport(string[] args)
        {
            adminApi = Utils.ConnectToServer(args[0], Console.Out);
            output = new StreamWriter(args[1]);
        }

        /// <summary>
        /// Exactly two arguments are required; otherwise usage is printed and nothing is connected
        /// or written.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 2) {
                PrintUsage();
                return;
            }

            var report = new DeviceCharacteristicsReport(args);
            report.DoReport();
        }

        
        
        private static void PrintUsage()
        {
            Console.Out.WriteLine("Usage: {0} [ServerAddress] [OutputFilePath]", typeof(DeviceCharacteristicsReport).Name);
        }


        /// <summary>
        /// The order matters: names and drive count must be gathered before the header and rows are
        /// written, since both use them to lay out columns.
        /// </summary>
        private void DoReport()
        {
            containersAndCharacteristics = GetContainerCharacteristics();
            GetCharacteristicNames();
            PrintHeader();
            PrintRows();
            output.Close();
        }

        /// <summary>
        /// Containers with null characteristics add nothing. A container with three fixed drives
        /// and another with five give maxDriveCount 5.
        /// </summary>
        private void GetCharacteristicNames() {
            characteristicNames = new HashSet<string>();
            maxDriveCount = 0;
            foreach (KeyValuePair<ContainerInfo, ContainerCharacteristics> containerAndChars in containersAndCharacteristics) {
                if (containerAndChars.Value == null)
                    continue;
                if (containerAndChars.Value.SingleCharacteristic != null)
                    foreach (SingleCharacteristic sc in containerAndChars.Value.SingleCharacteristic) {
                        characteristicNames.Add(sc.Name);
                    }
                maxDriveCount = Math.Max(maxDriveCount, containerAndChars.Value.MachineInventory != null && containerAndChars.Value.MachineInventory.FixedDrives != null ? containerAndChars.Value.MachineInventory.FixedDrives.Length:0);
            }
        }

        /// <summary>
        /// Writes one row per container, and the newline is written in finally. A container with
        /// null characteristics therefore still produces an empty line. A failing container leaves
        /// a partial row ended by a newline, and its exception is logged to the console on one
        /// line.
        /// </summary>
        private void PrintRows()
        {
            foreach (KeyValuePair<ContainerInfo, ContainerCharacteristics> containerAndChars in containersAndCharacteristics) {
                try
                {
                    ContainerInfo container = containerAndChars.Key;
                    ContainerCharacteristics containerChars = containerAndChars.Value;
                    if (containerChars == null)
                        continue;
                    output.Write("{0}, {1},", container.ContainerId, container.MachineName);
                    PrintSingleCharacteristics(containerChars);
                    PrintDriveInformation(containerChars);
                }
                catch (Exception ex)
                {
                    Console.Write(ex.ToString().Replace('\n', ';'));

                }
                finally
                {
                    output.WriteLine();
                }
            }
        }

        /// <summary>
        /// Containers with fewer drives than maxDriveCount simply stop early, leaving the trailing
        /// drive columns empty.
        /// </summary>
        private void PrintDriveInformation(ContainerCharacteristics containerCharacteristics) {
            if (containerCharacteristics.MachineInventory == null || containerCharacteristics.MachineInventory.FixedDrives == null)
            {
                return;
            }
            foreach (DriveInformation driveInfo in containerCharacteristics.MachineInventory.FixedDrives) {
                output.Write("{0}, {1}, {2}, {3}, {4}, {5}, ", driveInfo.DiskNumber, driveInfo.Label, driveInfo.Name, driveInfo.Totalsize, driveInfo.Freespace, driveInfo.Bus);
            }
        }

        /// <summary>
        /// With no characteristics, writes one empty column per known name so the drive columns
        /// stay aligned. Otherwise values are looked up by name and written in the HashSet's
        /// enumeration order, the same order PrintHeader used. A duplicate name within one
        /// container makes Dictionary.Add throw, and PrintRows catches it.
        /// </summary>
        private void PrintSingleCharacteristics(ContainerCharacteristics containerCharacteristics)
        {
            if (containerCharacteristics.SingleCharacteristic == null)
            {
                foreach (String name in characteristicNames)
                    output.Write(", ");
                return;
            }
            IDictionary<string, string> name2Value = new Dictionary<string, string>(characteristicNames.Count*4);
            foreach (var chars in containerCharacteristics.SingleCharacteristic)
            {
                name2Value.Add(chars.Name, chars.Value);
            }
            String valueStr;
            foreach (String name in characteristicNames)
            {
                if (name2Value.TryGetValue(name, out valueStr))
                    output.Write("{0}", ReportUtils.StripCsvControlChars(valueStr));
                output.Write(", ");
            }
        }

        private void PrintHeader()
        {
            output.Write("Device-Id, Device-Name, ");
            foreach (String name in characteristicNames)
            {
                output.Write("{0}, ", name);
            }
            // The header has six columns per drive, matching the six values each row writes.
            for (Int32 i=0; i<maxDriveCount; ++i)
            {
                output.Write("DiskNumber, Label-{0}, Name-{0}, Totalsize-{0}, Freespace-{0}, Bus-{0}, ", i);
            }
            output.WriteLine();
        }
        /// <summary>
        /// Lazy iterator: each enumeration restarts from a new PageProperties and calls
        /// GetContainerCharacteristics once per container. A page's elements are yielded before
        /// NextPageAvailable is checked, so the last page is included.
        /// </summary>
        private IEnumerable<KeyValuePair<ContainerInfo,ContainerCharacteristics>> GetContainerCharacteristics()
        {
            PageProperties properties = new PageProperties();
            while (true)
            {
                QueryPage<ContainerInfo> sourceContainers = adminApi.NextContainers(ContainerType.Valid, properties);
                foreach(var sourceContainer in sourceContainers.Elements)
                {
                    yield return new KeyValuePair<ContainerInfo,ContainerCharacteristics>(sourceContainer, adminApi.GetContainerCharacteristics(sourceContainer.ContainerId));
                }
                // Advances the page index used by the next NextContainers call.
                properties.PageIndex += 1;
                if (!sourceContainers.NextPageAvailable)
                {
                    break;
                }

            }
        }
    }
}
