/*
 * Dumps a manifest to a UTF-16 text file as a tab-separated table. Extract opens the writer and
 * writes six summary lines and a base image ID line. It then writes a header row and walks every
 * node through ManifestOperations.VisitManifest, writing one row per node from Visit. The writer
 * lives in the file field only for the duration of Extract, so the print helpers and Visit must
 * run inside that using block.
 */
using System;
using System.IO;
using System.Text;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Configurator
{
    public class ManifestToTextExtractor
    {
        readonly string path;
        readonly IManifest manifest;
        /// <summary>
        /// Assigned by Extract and disposed when Extract returns; it is null before the first
        /// Extract and closed after it, so calling Visit outside Extract fails.
        /// </summary>
        TextWriter file;

        public ManifestToTextExtractor(string path, IManifest manifest)
        {
            this.path = path;
            this.manifest = manifest;

        }

        public void Extract()
        {
            // The false argument overwrites any existing file instead of appending;
            // Encoding.Unicode writes UTF-16 little-endian with a byte order mark.
            using (file = new StreamWriter(path, false, Encoding.Unicode))
            {
                PrintManifestSignature();

                SafePrintBaseImageIds();

                WriteHeader();

                ManifestOperations.VisitManifest(manifest, Visit);
            }
        }

        private void PrintManifestSignature()
        {
            file.WriteLine("TotalFileCount = {0}", manifest.TotalFileCount);
            file.WriteLine("TotalDataCount = {0}", manifest.TotalDataCount);
            file.WriteLine("TotalFileSize = {0}", manifest.TotalFileSize);
            file.WriteLine("UniqueIdentifier = {0}", manifest.UniqueIdentifier);
            file.WriteLine("TotalEncryptedFileCount = {0}", manifest.TotalEncryptedFileCount);
            file.WriteLine("TotalEncryptedFileSize = {0}", manifest.TotalEncryptedFileSize);
        }

        /// <summary>
        /// Any exception while reading BaseImageIds or writing them is swallowed, so the Base Image
        /// IDs line is left out and the table is still written.
        /// </summary>
        private void SafePrintBaseImageIds()
        {
            try
            {
                PrintBaseImageIds();
            }
            catch (Exception)
            {
            }
        }

        private void PrintBaseImageIds()
        {
            var baseImageIds = new System.Collections.Generic.List<string>();
            foreach (var id in manifest.BaseImageIds)
            {
                baseImageIds.Add(id.ToString());
            }
            file.WriteLine("Base Image IDs={0}", string.Join(", ", baseImageIds.ToArray()));
        }

        /// <summary>
        /// Eighteen column names; they go through the same WriteLine as the data rows, so the
        /// header and the rows always have the same number of tab-separated fields.
        /// </summary>
        private void WriteHeader()
        {
            WriteLine("Name", "Type", "Path", "OP", "Size", "CreateTime", "ModifyTime", "ShortName", "Content", "Attr", "Signature", "Metadata", "Priority", "InBI", "Source", "EFS users",
                "EFS users sids", "EFS users blobs");
        }

        private void WriteLine(string name, string type, string path, string op, string size, string createTime, string modifyTime,
                                      string shortName, string content, string attributes, string signature, string metaSignature, string priority, string inBi, string source, string efsUsers,
                                      string efsUsersSids, string efsUsersBlobs)
        {
            file.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}\t{13}\t{14}\t{15}\t{16}\t{17}",
                    name, type, path, op, size, createTime, modifyTime, shortName, content, attributes, signature, metaSignature, priority, inBi, source, efsUsers, efsUsersSids, efsUsersBlobs);
        }

        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit tick count. The low half is cast to uint so
        /// a negative int does not sign-extend: high 1, low -1 gives 4294967296 + 4294967295 =
        /// 8589934591. DateTime.FromFileTime converts to local time, and ToString uses the current
        /// culture.
        /// </summary>
        string ft2string(System.Runtime.InteropServices.ComTypes.FILETIME ft)
        {
            long hFT2 = (((long)ft.dwHighDateTime) << 32) + (uint)ft.dwLowDateTime;

            return DateTime.FromFileTime(hFT2).ToString();
        }

        public void Visit(ManifestNode node)
        {
            // Non-file entries keep "--" in the size and signature columns.
            string size = "--";
            string signature = "--";
            if (node.Type == EntryType.File)
            {
                var fileNode = node as FileEntry;
                // A node whose Type says File but that is not a FileEntry is skipped entirely and
                // produces no row.
                if (fileNode == null)
                {
                    return;
                }

                size = string.Format("{0}", fileNode.Size);

                var dataSignature = fileNode.DataSignature;
                signature = dataSignature.ToString();
            }

            StringBuilder efsBlob = new StringBuilder();
            string efsUsers = "";
            string efsUsersSids = "";
            if (node.EfsInfo != null)
            {
                // Each EFS user adds one space-terminated entry to each of the three strings, so
                // the entries line up by position across those columns.
                foreach (var user in node.EfsInfo.Users)
                {
                    foreach (var bb in user.HashBlob)
                    {
                        // Each byte becomes two uppercase hex digits, e.g. 10 becomes "0A".
                        efsBlob.Append(bb.ToString("X2"));
                    }
                    efsBlob.Append(" ");

                    efsUsers += user.Sid + " ";
                    efsUsersSids += user.DisplayInfo + " ";
                }
            }

            WriteLine(node.Name, node.Type.ToString(), node.Path, node.Operation.ToString(), size, ft2string(node.CreateTime), ft2string(node.ModifyTime), node.ShortName,
                        node.Content.ToString(), node.Attributes.ToString(), signature, node.MetaSignature.ToString(), node.Priority.ToString(), node.InBi.ToString(), node.Source.ToString(), efsUsersSids, efsUsers, efsBlob.ToString());
        }
    }
}
