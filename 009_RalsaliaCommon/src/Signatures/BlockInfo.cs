namespace Ralsalia.Common.Signatures
{
    /// <summary>
    /// One block of a file as its hash enumeration gives it: the block's signature.
    /// </summary>
    public class BlockInfo
    {
        public BlockInfo(Signature signature)
        {
            Signature = signature;
        }

        public Signature Signature { get; private set; }
    }
}
