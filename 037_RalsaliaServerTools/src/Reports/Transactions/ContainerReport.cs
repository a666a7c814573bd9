/*
 * Writes one CSV row for each container in the export database's container table to
 * ContainerReport.csv in the report directory. Go writes a fixed header, then appends each
 * container's plain fields in header order. Values that sit behind nested objects come from the
 * private SafeGet helpers, which turn a missing object or a thrown exception into NA so that one
 * incomplete container does not stop the report. The fixed-drive column expands into a count plus
 * one column per drive, so rows can differ in width.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class ContainerReport : BaseReport
    {
        public ContainerReport(string reportPath, ExportDb tables) : base(reportPath, tables)
        {
            
        }

        public override void Go()
        {

            // The writer stays open through the whole loop and is closed after the last row. The
            // file name is fixed and the writer does not append, so each run replaces the earlier
            // report in that directory.
            TextWriter tw = new StreamWriter(Path.Combine(reportPath, "ContainerReport.csv"));
            
            StringBuilder header = new StringBuilder();
            header.Append("ContainerId").Append(", ");
            header.Append("CvdId").Append(", ");
            header.Append("MachineName").Append(", ");

            
            header.Append("ActuallyConnected").Append(", ");
            header.Append("Laptop").Append(", ");
            header.Append("Obsolete").Append(", ");
            header.Append("OSVersion").Append(", ");
            header.Append("ServerID").Append(", ");
            header.Append("ServerNode.ID").Append(", ");
            header.Append("State").Append(", ");
            header.Append("Status").Append(", ");
            header.Append("LastUploadTime").Append(", ");
            header.Append("Rejected").Append(", ");
            header.Append("MachineModelName").Append(", ");
            header.Append("MachineVendorName").Append(", ");
            header.Append("ProductVersion").Append(", ");
            header.Append("UploadTotalByteCount").Append(", ");
            header.Append("UploadTotalByteDone").Append(", ");
            header.Append("UploadTotalCount").Append(", ");
            header.Append("UploadTotalDone").Append(", ");
            header.Append("DownloadTotalByteCount").Append(", ");
            header.Append("DownloadTotalByteDone").Append(", ");
            header.Append("DownloadTotalCount").Append(", ");
            header.Append("DownloadTotalDone").Append(", ");
            
            header.Append("HwId").Append(", ");
            header.Append("Bios").Append(", ");
            header.Append("ComputerActiveDirectoryGroups").Append(", ");
            // This header entry contains its own comma, so it spans two columns: the drive count
            // and the first drive. Further drives from SafeGetFixedDriveList add columns beyond
            // the end of the header.
            header.Append("FixedDrives count,fixedDriveList").Append(", ");

            tw.WriteLine(header.ToString());

          
            foreach (Container container in exportDB.ContainerTable.Values)
            {
                StringBuilder line = new StringBuilder();
                line.Append(container.ContainerId).Append(", ");
                line.Append(container.PvdId).Append(", ");
                line.Append(container.MachineName).Append(", ");
                line.Append(container.ActuallyConnected).Append(", ");
                line.Append(container.Laptop).Append(", ");
                line.Append(container.Obsolete).Append(", ");
                // The stored value is narrowed to short and cast to the OSVersion enum so that the
                // column shows the member name. A value with no matching member prints as its
                // number.
                line.Append(((OSVersion)((short)container.OSVersion))).Append(", ");
                line.Append(container.ServerID).Append(", ");
                line.Append(SafeGetServerId(container)).Append(", ");
                line.Append(container.State).Append(", ");
                line.Append(container.Status.State).Append(",");
                // A container with no Pvd gets ??? in this column instead of failing on the upload
                // time.
                line.Append(container.Pvd == null ? "???" : container.Pvd.LastUploadTime.ToString()).Append(", ");
                line.Append(container.Rejected).Append(", ");
                line.Append(container.MachineModelName).Append(", ");
                line.Append(container.MachineVendorName).Append(", ");
                line.Append(container.ProductVersion).Append(", ");
                line.Append(container.UploadTotalByteCount).Append(", ");
                line.Append(container.UploadTotalByteDone).Append(", ");
                line.Append(container.UploadTotalCount).Append(", ");
                line.Append(container.UploadTotalDone).Append(", ");
                line.Append(container.DownloadTotalByteCount).Append(", ");
                line.Append(container.DownloadTotalByteDone).Append(", ");
                line.Append(container.DownloadTotalCount).Append(", ");
                line.Append(container.DownloadTotalDone).Append(", ");
                line.Append(SafeGetHwId(container)).Append(", ");
                line.Append(SafeGetBios(container)).Append(", ");
                // Missing characteristics put Unavailable in the Active Directory groups column,
                // which keeps that column in place for the rest of the row.
                if (container.Characteristics != null)
                {
                    line.Append(container.Characteristics.ComputerActiveDirectoryGroups).Append(", ");
                }
                else
                {
                    line.Append("Unavailable").Append(", ");
                }
                line.Append(SafeGetFixedDriveList(container)).Append(", ");

                tw.WriteLine(line.ToString());
            }

            tw.Close();

        }

        /// <summary>
        /// Reads ServerNode.ID inside a try block, so a missing server node or any other exception
        /// while reading it yields NA rather than ending the report.
        /// </summary>
        private string SafeGetServerId(Container container)
        {
            string serverId;
            try
            {
                serverId = container.ServerNode.ID.ToString();
            }
            catch (Exception)
            {
                serverId = "NA";
            }
            return serverId;
        }

        /// <summary>
        /// Checks each level of the Characteristics.MachineInventory.FixedDrives chain for null and
        /// returns NA at the first gap. Otherwise it writes the drive count followed by each
        /// drive's string form, each with a trailing comma and space. For two drives the result is
        /// "2, first, second, ", and Go then adds one more separator.
        /// </summary>
        private string SafeGetFixedDriveList(Container container)
        {
            if (container.Characteristics == null || 
                container.Characteristics.MachineInventory == null || 
                container.Characteristics.MachineInventory.FixedDrives == null)
            {
                return "NA";
            }

            string str = container.Characteristics.MachineInventory.FixedDrives.Length + ", ";
            foreach (var fixedDrive in container.Characteristics.MachineInventory.FixedDrives)
            {
                str += string.Format("{0}, ", fixedDrive);
            }

            return str;
        }

        /// <summary>
        /// Any exception thrown by the hardware ID lookup becomes NA, so a bad characteristics
        /// record affects only this column.
        /// </summary>
        private string SafeGetHwId(Container container)
        {
            try
            {
                return ContainerCharacteristicsUtils.GetHardwareIdFrom(container.Characteristics);
            } catch (Exception)
            {
                return "NA";
            }
        }

        /// <summary>
        /// Uses the same pattern as SafeGetHwId: any exception from the BIOS lookup is reported as
        /// NA.
        /// </summary>
        private string SafeGetBios(Container container)
        {
            try
            {
                return ContainerCharacteristicsUtils.GetBiosFrom(container.Characteristics);
            }
            catch (Exception)
            {
                return "NA";
            }
        }
    }
}
