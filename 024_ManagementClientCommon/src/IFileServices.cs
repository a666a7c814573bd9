/*
 * Environment-specific file operations: open a URI, open HTML or CSV bytes, or write named bytes.
 */
using Ralsalia.Common.SerializedObjects;
namespace Management.ClientCommon
{
    public interface IFileServices
    {
        void OpenUri(string uri);
        void OpenHtmlFile(byte[] data);
        void OpenCsvFile(byte[] data);
        void CreateFile(string fileName, byte[] data);
    }
}
