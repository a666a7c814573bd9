using Ralsalia.Desktop.Shims;
using Xunit;

namespace Ralsalia.Desktop.Shims.Tests
{
    /// <summary>
    /// The three-way merge behind the shims' multi-string registry merges (filters, device paths).
    /// </summary>
    public class StringListMergeTests
    {
        [Fact]
        public void EntriesOfTheOldImageThatThePatchDropsLeaveTheMachineList()
        {
            var merged = StringListMerge.Merge(new[] { "A", "B", "C" }, new[] { "B", "C" }, new[] { "C" }, new string[0]);

            Assert.Equal(new[] { "A", "C" }, merged);
        }

        [Fact]
        public void NewChangesetEntriesComeFirstAndAreNotRepeated()
        {
            var merged = StringListMerge.Merge(new[] { "A", "B" }, new string[0], new string[0], new[] { "c", "B" });

            Assert.Equal(new[] { "c", "B", "A" }, merged);
        }

        [Fact]
        public void AChangesetAlreadyInTheMachineListChangesNothing()
        {
            var merged = StringListMerge.Merge(new[] { "A", "B" }, new string[0], new string[0], new[] { "b" });

            Assert.Equal(new[] { "A", "B" }, merged);
        }
    }
}
