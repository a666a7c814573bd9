using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class SignatureTests
    {
        [Fact]
        public void SignatureOfNoContentIsTheEmptySignatureNotTheNullOne()
        {
            using (var calc = new SignatureCalc())
            {
                Signature empty = calc.FinishCalculation();

                Assert.Equal(Signature.EmptySignature, empty);
                Assert.False(empty.IsNull);
                Assert.True(default(Signature).IsNull);
            }
        }

        [Fact]
        public void HexOfASignatureIsItsBytesInOrderAndParsesBack()
        {
            byte[] bytes = { 9, 9, 0xAB, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 0xFF };

            Signature signature = Signature.FromByteArray(bytes, 2);

            Assert.Equal("AB0102030405060708090A0B0C0D0EFF", signature.ToString());
            Assert.Equal(signature, new Signature(signature.ToString().ToLowerInvariant()));
            Assert.Equal(0x0909AB0102030405L, new Signature(bytes).High);
        }

        [Fact]
        public void MetaDataKeepsItsSignatureThroughItsSerializedForm()
        {
            var metaData = new MetaData(FileAttributes.Hidden | FileAttributes.Directory, new byte[] { 1, 2, 3 }, false);

            MetaData read = MetaData.Deserialize(metaData.Serialize());

            Assert.Equal(FileAttributes.Hidden | FileAttributes.Directory, read.Attributes);
            Assert.Equal(SignatureCalc.CalculateSignature(metaData), SignatureCalc.CalculateSignature(read));
            Assert.NotEqual(SignatureCalc.CalculateSignature(MetaData.DefaultMetaData), SignatureCalc.CalculateSignature(MetaData.DefaultDirMetaData));
        }
    }
}
