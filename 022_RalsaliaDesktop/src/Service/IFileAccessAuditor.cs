/*
 * Declares Audit for a path with a COM FILETIME access time, a getter that returns a
 * FileAccessList, and Clear.
 */
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IFileAccessAuditor
    {
        void Audit(string fullPath, FILETIME accessTime);
        FileAccessList GetFileAccessList();
        void Clear();
    }
}
