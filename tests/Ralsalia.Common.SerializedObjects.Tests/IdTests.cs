using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Common.SerializedObjects.Tests
{
    public class IdTests
    {
        [Fact]
        public void CollectionIdsCompareByValueNotReference()
        {
            var a = CollectionId.Parse(7);
            var b = CollectionId.Parse(7);
            Assert.NotSame(a, b);
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.False(a.Equals(CollectionId.Parse(8)));
        }
    }
}
