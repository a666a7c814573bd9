using System.IO;
using System.Text;
using Ralsalia.Common.FileSystem;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class FileSystemTests
    {
        [Fact]
        public void BufferedStreamOverwritesWithinItsWriteBufferAndReadsBackAfterTheSwitch()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var stream = new BufferedFileStream(new ManagedFileStream(path, new FileStream(path, FileMode.Create)), 8))
                {
                    stream.Write(Encoding.ASCII.GetBytes("abcde"), 0, 5);
                    Assert.Equal(5, stream.Length);
                    stream.Seek(1);
                    stream.Write(Encoding.ASCII.GetBytes("X"), 0, 1);

                    stream.Seek(0);
                    var read = new byte[5];
                    int count = stream.Read(read, 0, 5);

                    Assert.Equal("aXcde", Encoding.ASCII.GetString(read, 0, count));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WriteLargerThanTheBufferOverBufferedBytesLeavesNoStaleBytesBehind()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var stream = new BufferedFileStream(new ManagedFileStream(path, new FileStream(path, FileMode.Create)), 8))
                {
                    stream.Write(Encoding.ASCII.GetBytes("abcde"), 0, 5);
                    stream.Seek(0);
                    stream.Write(Encoding.ASCII.GetBytes("0123456789"), 0, 10);
                }

                Assert.Equal("0123456789", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
