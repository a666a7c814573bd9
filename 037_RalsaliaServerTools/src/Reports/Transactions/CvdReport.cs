/*
 * Writes one CSV row for each entry in the export database's PvdTable into CvdReport.csv under the
 * report path, after a header row that names the columns. Go is the single override of the
 * BaseReport entry point, and it reads the reportPath and exportDB that the base constructor
 * receives. Each row is built in a StringBuilder in the same column order as the header, and the
 * writer is closed after the last row.
 */
using System.IO;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Analysis;
using Ralsalia.Common.Resources;

namespace Ralsalia.Server.Tools.Reports.Transactions
{
    class CvdReport : BaseReport
    {
        public CvdReport(string reportPath, ExportDb exportDB) : base(reportPath, exportDB)
        {
        }

        public override void Go()
        {
            // StreamWriter creates or overwrites the file, so an empty PvdTable still yields a
            // file holding only the header row.
            TextWriter csvFile = new StreamWriter(System.IO.Path.Combine(reportPath, @"CvdReport.csv"));
            StringBuilder str = new StringBuilder();
            str.Append("CvdId, ");
            str.Append("UserName, ");
            str.Append("MachineName, ");
            str.Append("PendingRemoval, ");
            str.Append("OSVersion, ");
            str.Append("Laptop, ");
            str.Append("CvdFileCount, ");
            str.Append("CvdByteCount, ");
            str.Append("CvdEfsByteCount, ");
            str.Append("CvdEfsFileCount, ");
            str.Append("LastUploadTime, ");
            str.Append("UploadCounter, ");
            str.Append("Reference, ");
            str.Append("ActualBaseImageId, ");
            str.Append("BaseImageName, ");
            str.Append("BaseImageFileCount, ");
            str.Append("BaseImageByteCount, ");
            str.Append("VolumeId, ");
            str.Append("VolumeName, ");
            csvFile.WriteLine("{0}", str);

            // Rows follow the enumeration order of PvdTable.Values, and no sorting is applied.
            foreach(PvdEx cvd in exportDB.PvdTable.Values)
            {
                str = new StringBuilder();
                str.Append(cvd.PvdId).Append(", ");
                str.Append(cvd.UserName).Append(", ");
                str.Append(cvd.MachineName).Append(", ");
                str.Append(cvd.PendingRemoval).Append(", ");
                // The stored numeric OS version is cast to the OSVersion enum so the column shows
                // the member name, and a value with no matching member prints as its number.
                str.Append(((OSVersion)cvd.OSVersion).ToString()).Append(", ");
                str.Append(cvd.Laptop).Append(", ");
                str.Append(cvd.PvdFileCount).Append(", ");
                str.Append(cvd.PvdByteCount).Append(", ");
                str.Append(cvd.PvdEfsByteCount).Append(", ");
                str.Append(cvd.PvdEfsFileCount).Append(", ");
                str.Append(cvd.LastUploadTime).Append(", ");
                str.Append(cvd.UploadCounter).Append(", ");
                str.Append(cvd.Reference).Append(", ");
                str.Append(cvd.ActualBaseImageID).Append(", ");
                // When no base image is resolved, three NA placeholders fill BaseImageName,
                // BaseImageFileCount and BaseImageByteCount so later columns stay under the right
                // headers.
                if (cvd.ActualBaseImage != null)
                {
                    str.Append(cvd.ActualBaseImage.Name).Append(", ");
                    str.Append(cvd.ActualBaseImage.FileCount).Append(", ");
                    str.Append(cvd.ActualBaseImage.ByteCount).Append(", ");
                }
                else
                {
                    str.Append("NA").Append(", ");
                    str.Append("NA").Append(", ");
                    str.Append("NA").Append(", ");
                }
                // The same placeholder rule covers the two volume columns, so every row has as
                // many fields as the header.
                if (cvd.Volume != null)
                {
                    str.Append(cvd.Volume.Id).Append(", ");
                    str.Append(cvd.Volume.Name).Append(", ");
                }
                else
                {
                    str.Append("NA").Append(", ");
                    str.Append("NA").Append(", ");
                }

                csvFile.WriteLine("{0}", str.ToString());
            }
            // Closing the writer flushes the buffered rows into the file.
            csvFile.Close();
        }

    }
}
