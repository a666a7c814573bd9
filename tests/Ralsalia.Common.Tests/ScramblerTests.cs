using Xunit;

namespace Ralsalia.Common.Tests
{
    public class ScramblerTests
    {
        private static readonly byte[] Key = { 0x13, 0x57, 0x9B, 0xDF, 0x24, 0x68, 0xAC, 0xE0 };

        [Fact]
        public void DescrambleGivesBackTheScrambledText()
        {
            var scrambler = new Scrambler(Key);
            string scrambled = scrambler.Scramble("p@ss wörd");
            Assert.NotEqual("p@ss wörd", scrambled);
            Assert.Equal("p@ss wörd", new Scrambler(Key).Descramble(scrambled));
        }

        [Fact]
        public void AShortKeyIsPaddedWithTheDefaultKeyBytes()
        {
            var data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            var shortKey = new Scrambler(new byte[] { 0x13, 0x57, 0x9B });
            byte[] scrambled = shortKey.Scramble(data);

            Assert.Equal(scrambled, new Scrambler(new byte[] { 0x13, 0x57, 0x9B, 0, 0, 0, 0, 0 }).Scramble(data));
            Assert.NotEqual(scrambled, new Scrambler(Key).Scramble(data));
            Assert.Equal(data, shortKey.Descramble(scrambled));
        }
    }
}
