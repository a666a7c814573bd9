namespace Ralsalia.Common.Signatures
{
    /// <summary>
    /// A Signature in a form that XML serialization can write and read: its 32 hex digits.
    /// </summary>
    public class SerializedSignature
    {
        public string Value;

        public SerializedSignature()
        {
        }

        public SerializedSignature(Signature signature)
        {
            Value = signature.ToString();
        }

        public Signature GetSignature()
        {
            return new Signature(Value);
        }
    }
}
