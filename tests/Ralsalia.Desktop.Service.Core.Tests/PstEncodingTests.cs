using System.Collections.Generic;
using System.IO;
using Moq;
using Ralsalia.Common.FileSystem;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    public class PstEncodingTests
    {
        [Fact]
        public void APstPartBlockIsWrittenPermutedAndReadBackAsItWas()
        {
            var block = new byte[] { 0x00, 0x01, 0xFF, 0x41 };
            var inner = new MemoryBasedStream();
            var pstPart = new EncodedPstFileStream(inner);

            pstPart.Write(block, 0, block.Length);

            var stored = new byte[4];
            inner.Seek(0);
            inner.Read(stored, 0, 4);
            Assert.Equal(new byte[] { 65, 54, 61, 211 }, stored);
            Assert.Equal(new byte[] { 0x00, 0x01, 0xFF, 0x41 }, block);

            var read = new byte[4];
            pstPart.Seek(0);
            Assert.Equal(4, pstPart.Read(read, 0, 4));
            Assert.Equal(block, read);
        }

        [Fact]
        public void AReadIntoTheMiddleOfABufferLeavesTheBytesAroundItAsTheyWere()
        {
            var inner = new MemoryBasedStream();
            new EncodedPstFileStream(inner).Write(new byte[] { 0x41 }, 0, 1);
            inner.Seek(0);
            var buffer = new byte[] { 0x10, 0x00, 0x30 };

            Assert.Equal(1, new EncodedPstFileStream(inner).Read(buffer, 1, 1));
            Assert.Equal(new byte[] { 0x10, 0x41, 0x30 }, buffer);
        }

        [Fact]
        public void APstPartReadToItsEndGivesNoMoreBytes()
        {
            var main = new MemoryBasedStream(new byte[] { 1, 2, 3, 4, 5, 6 });
            var part = new FileFragmentsStream(main, new[] { new FileFragment { Offset = 1, Size = 2 }, new FileFragment { Offset = 4, Size = 1 } }, 3);
            var read = new byte[4];

            Assert.Equal(3, part.Read(read, 0, 4));
            Assert.Equal(new byte[] { 2, 3, 5, 0 }, read);
            Assert.Equal(0, part.Read(read, 0, 4));
            Assert.Equal(3, part.Position);
        }

        [Fact]
        public void ARestoredPstPartIsWrittenPermutedIntoItsPlaceInTheMainPst()
        {
            var main = new MemoryBasedStream(new byte[4]);
            var creator = new Mock<ISkeletonFileCreator>();
            creator.Setup(c => c.OpenExistingFile(It.IsAny<FileProperties>(), FileAccess.ReadWrite)).Returns(main);
            var signature = new string('0', 32);
            var parts = new List<PstPartInfo> { new PstPartInfo { Size = 1, DataSignature = signature, FileFragments = new[] { new FileFragment { Offset = 2, Size = 1 } } } };

            using (var part = new FileStreamPstAttachmentWriteMultiplexer(parts, creator.Object, @"c:\mail.pst.MiragePstPart." + signature))
            {
                part.Write(new byte[] { 0x41 }, 0, 1);
            }

            Assert.Equal(new byte[] { 0, 0, 211, 0 }, main.ToByteArray());
        }
    }
}
