/*
 * Describes one file-system entry (name, path, attributes, FILETIME timestamps, length and a data
 * signature) as data to compare.
 */
using System.Runtime.InteropServices.ComTypes;

namespace Ralsalia.Desktop.SysDiffLib
{
    public interface IFileMetaInfo
    {
        string Name { get; set; }
        string FullPath { get; set; }
        uint Attributes { get; set; }
        FILETIME CreationTimeUtc { get; set; }
        FILETIME LastWriteTimeUtc { get; set; }
        long Length { get; set; }
        byte[] DataSignature { get; set; }
        bool IsFile();
    }
}
