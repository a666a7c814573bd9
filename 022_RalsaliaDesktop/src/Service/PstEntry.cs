/*
 * Pairs a file path with a serialized signature, which is made from the given signature at
 * construction.
 */
namespace Ralsalia.Desktop.Service
{
    using Ralsalia.Common.Signatures;

    public struct PstEntry
    {
        public string Path;
        public SerializedSignature Signature;

        public PstEntry(string path, Signature signature)
        {
            this.Path = path;
            this.Signature = new SerializedSignature(signature);
        }
    }
}
