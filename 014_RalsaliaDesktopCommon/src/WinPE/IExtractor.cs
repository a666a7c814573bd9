namespace Ralsalia.Desktop.Common.WinPE
{
    public interface IExtractor
    {
        /// <summary>
        /// When deleteFile is true, the source file is meant to be removed after extraction.
        /// </summary>
        void Extract(string filePath, string outputDirPath, bool deleteFile);
    }
}
