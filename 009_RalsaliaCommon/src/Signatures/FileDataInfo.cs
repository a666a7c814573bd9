namespace Ralsalia.Common.Signatures
{
    /// <summary>
    /// A file's data signature together with the size it was calculated over.
    /// </summary>
    public class FileDataInfo
    {
        public FileDataInfo(Signature dataSignature, long size)
        {
            DataSignature = dataSignature;
            Size = size;
        }

        public Signature DataSignature { get; private set; }

        public long Size { get; private set; }
    }
}
