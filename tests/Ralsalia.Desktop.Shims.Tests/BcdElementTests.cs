using System;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Shims;
using Xunit;

namespace Ralsalia.Desktop.Shims.Tests
{
    /// <summary>
    /// The BCD fix after a move to another disk: partition-device elements that name the old
    /// disk signature and partition offset are rewritten to the new ones.
    /// </summary>
    public class BcdElementTests
    {
        [Fact]
        public void AnElementNamingTheOldDiskIsPointedAtTheNewOne()
        {
            var key = new ValueKey(NativeRegistryValue.FromBinary("Element", Element(0x11111111, 0x100000)));

            BcdElement.Patch(key, 0x11111111, 0x100000, 0x22222222, 0x200000);

            Assert.Equal(Element(0x22222222, 0x200000), key.Values["Element"].data);
        }

        [Fact]
        public void AnElementOfAnotherPartitionIsLeftAsItIs()
        {
            var key = new ValueKey(NativeRegistryValue.FromBinary("Element", Element(0x11111111, 0x300000)));

            BcdElement.Patch(key, 0x11111111, 0x100000, 0x22222222, 0x200000);

            Assert.Equal(Element(0x11111111, 0x300000), key.Values["Element"].data);
        }

        /// <summary>
        /// A partition device element: the 8-byte partition offset, then the disk signature 24
        /// bytes further on.
        /// </summary>
        private static byte[] Element(uint signature, ulong offset)
        {
            var bytes = new byte[40];
            BitConverter.GetBytes(offset).CopyTo(bytes, 8);
            BitConverter.GetBytes(signature).CopyTo(bytes, 32);
            return bytes;
        }
    }
}
