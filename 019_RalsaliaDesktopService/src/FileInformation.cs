/*
 * Copies Win32 directory-entry data into manifest nodes. Both overloads set the creation and write
 * times, the short name, an empty metadata signature, and attributes with Archive removed. Files
 * also get an empty data signature and a 64-bit size.
 */
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using static Ralsalia.Desktop.Common.Win32Defs;

namespace Ralsalia.Desktop.Service
{
    public class FileInformation
    {
        public static void CopyAttributes(FileSystemEntryInfo entry, FileEntry file)
        {
            CopyCommonAttributes(entry, file);
            file.DataSignature = Signature.EmptySignature;
            file.Size = FileSize(entry);
        }

        /// <summary>
        /// Attributes stripped from every node's attributes before storing.
        /// </summary>
        private static FileAttributes[] AttributesToCleanFromManifest = new[] { FileAttributes.Archive };

        private static long FileSize(FileSystemEntryInfo entry)
        {
            bool isReparsePoint = (entry.dwFileAttributes & (uint)FileAttributes.ReparsePoint) != 0;
            if (isReparsePoint)
            {
                // A reparse point is recorded with size 0, whatever size the entry reports.
                return 0;
            }
            // The cast comes before the shift so the high word is not lost. Example: high 1, low
            // 0x10 gives 0x100000010, which is 4,294,967,312 bytes.
            return ((long)entry.nFileSizeHigh << 32) | entry.nFileSizeLow;
        }

        public static void CopyAttributes(FileSystemEntryInfo entry, DirectoryEntry directory)
        {
            CopyCommonAttributes(entry, directory);
        }

        private static void CopyCommonAttributes(FileSystemEntryInfo entry, ManifestNode node)
        {
            node.CreateTime = entry.ftCreationTime;
            node.ModifyTime = entry.ftLastWriteTime;
            node.ShortName = entry.cAlternateFileName;
            node.MetaSignature = Signature.EmptySignature;
            node.Attributes = CleanedAttributes(entry);
        }

        private static FileAttributes CleanedAttributes(FileSystemEntryInfo entry)
        {
            FileAttributes cleanedAttributes = (FileAttributes)entry.dwFileAttributes;
            foreach (var attributeToClean in AttributesToCleanFromManifest)
            {
                cleanedAttributes &= ~attributeToClean;
            }
            // Stripping can leave 0, which is stored as Normal instead. Example: 0x20 (Archive
            // only) becomes Normal, and ReadOnly|Archive becomes ReadOnly.
            return cleanedAttributes == 0 ? FileAttributes.Normal : cleanedAttributes;
        }

        public static bool IsDirectory(FileSystemEntryInfo entry)
        {
            return (entry.dwFileAttributes & (uint) FileAttributes.Directory) != 0;
        }

        public static bool IsReparsePoint(FileSystemEntryInfo entry)
        {
            return (entry.dwFileAttributes & (uint) FileAttributes.ReparsePoint) != 0;
        }
    }
}
