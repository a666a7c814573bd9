using System;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Common.SerializedObjects.Tests
{
    public class ImageIdTests
    {
        [Fact]
        public void PvdIdParsesTextAndComparesByValue()
        {
            var a = PvdId.Parse("12345678901");
            Assert.Equal(12345678901L, a.Id);
            Assert.True(a.Equals(new PvdId(12345678901L)));
            Assert.Equal(a.GetHashCode(), new PvdId(12345678901L).GetHashCode());
            Assert.False(a.Equals(new ContainerId(12345678901L)));
            Assert.Throws<FormatException>(() => PvdId.Parse("x"));
        }

        [Fact]
        public void ImageVersionParsesMajorDotMinorAndRejectsOtherForms()
        {
            var v = ImageVersion.Parse("2.10");
            Assert.Equal(2, v.Major);
            Assert.Equal(10, v.Minor);
            Assert.Equal("2.10", v.ToString());
            Assert.True(v == new ImageVersion(2, 10));
            Assert.Throws<FormatException>(() => ImageVersion.Parse("2"));
            Assert.Throws<FormatException>(() => ImageVersion.Parse("2.1.3"));
        }

        [Fact]
        public void ImageVersionsOrderByMajorThenMinor()
        {
            Assert.True(new ImageVersion(1, 9) < new ImageVersion(2, 0));
            Assert.True(new ImageVersion(2, 10) > new ImageVersion(2, 9));
            Assert.True(ImageVersion.DefaultVersion > ImageVersion.ZeroVersion);
            Assert.True(null < ImageVersion.ZeroVersion);
            var sorted = new[] { "3.0", "1.2", "1.10" }.Select(ImageVersion.Parse).OrderBy(x => x).Select(x => x.ToString());
            Assert.Equal(new[] { "1.2", "1.10", "3.0" }, sorted);
        }

        [Fact]
        public void ImageIdentifierTextFormRoundTripsWithAndWithoutGuid()
        {
            var id = new ImageIdentifier(15, 7, new ImageVersion(2, 1));
            Assert.Equal("7 2.1 15", id.ToString());
            Assert.Equal("7 2.1", id.ToStringNoGuid());
            Assert.Equal("7_2.1", id.AsPath());
            Assert.Equal(15, ImageIdentifier.Parse(id.ToString()).Guid);
            Assert.Equal(id, ImageIdentifier.Parse("7,2.1"));
            Assert.Throws<FormatException>(() => ImageIdentifier.Parse("7"));
        }

        [Fact]
        public void ImageIdentifierIdentityIgnoresGuid()
        {
            var fromDb = new ImageIdentifier(15, 1, new ImageVersion(0, 2));
            var typed = ImageIdentifier.Parse("1 0.2");
            Assert.True(fromDb == typed);
            // The management database matches rows on (biid * 397) ^ (minor * 397) ^ major.
            Assert.Equal((1 * 397) ^ (2 * 397) ^ 0, typed.GetHashCode());
            Assert.True(ImageIdentifier.IsInvalidOrNull(typed));
            Assert.False(ImageIdentifier.IsInvalidOrNull(fromDb));
            Assert.True(ImageIdentifier.Parse(ImageIdentifier.InvalidImageIdentifier.ToString()) == ImageIdentifier.InvalidImageIdentifier);
        }

        [Fact]
        public void LayerGroupIdsWithTheSameIdAreEqual()
        {
            Assert.Equal(new LayerGroupId(3), new LayerGroupId(3));
            Assert.NotEqual(new LayerGroupId(3), new LayerGroupId(4));
        }
    }
}
