using System;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common
{
    /// <summary>
    /// One file whose content did not hash to the expected signature, as reported in a
    /// SignatureMismatchError. A size of -1 means the size is unknown.
    /// </summary>
    [Serializable]
    public class SignatureMismatchInfo : IEquatable<SignatureMismatchInfo>
    {
        public SignatureMismatchInfo(string path, Signature expectedSig, Signature actualSig, long expectedSize, long actualSize, SignatureMismatchType mismatchContent)
        {
            Path = path;
            ExpectedSig = expectedSig;
            ActualSig = actualSig;
            ExpectedSize = expectedSize;
            ActualSize = actualSize;
            MismatchContent = mismatchContent;
        }

        public string Path { get; private set; }

        public Signature ExpectedSig { get; private set; }

        public Signature ActualSig { get; private set; }

        public long ExpectedSize { get; private set; }

        public long ActualSize { get; private set; }

        public SignatureMismatchType MismatchContent { get; private set; }

        public bool Equals(SignatureMismatchInfo other)
        {
            return other != null && Path == other.Path && ExpectedSig == other.ExpectedSig && ActualSig == other.ActualSig &&
                   ExpectedSize == other.ExpectedSize && ActualSize == other.ActualSize && MismatchContent == other.MismatchContent;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SignatureMismatchInfo);
        }

        public override int GetHashCode()
        {
            return (Path == null ? 0 : Path.GetHashCode()) ^ ExpectedSig.GetHashCode() ^ ActualSig.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Signature mismatch ({0}) of {1}: expected {2} of size {3}, actual {4} of size {5}",
                MismatchContent, Path, ExpectedSig, ExpectedSize, ActualSig, ActualSize);
        }
    }
}
