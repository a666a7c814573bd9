using Ralsalia.Agent.Streaming;
using Ralsalia.Common.Signatures;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    public class StreamingDedupTests
    {
        private static readonly Signature Shared = new Signature(1, 1);
        private static readonly Signature Single = new Signature(2, 2);

        [Fact]
        public void AfterCompressOnlyDataSeenAtSeveralPathsIsHandedOutInOrder()
        {
            var dictionary = new StreamingInternalDedupDictionary();
            Assert.True(dictionary.AddDataInternalDedup(Shared, @"c:\a"));
            Assert.False(dictionary.AddDataInternalDedup(Shared, @"c:\b"));
            Assert.True(dictionary.AddDataInternalDedup(Single, @"c:\c"));
            dictionary.Compress();

            Assert.Equal(@"c:\a", dictionary.GetNextDataInternalDedup(Shared));
            Assert.Equal(@"c:\b", dictionary.GetNextDataInternalDedup(Shared));
            Assert.Null(dictionary.GetNextDataInternalDedup(Shared));
            Assert.Null(dictionary.GetNextDataInternalDedup(Single));
        }

        [Fact]
        public void ADemandedPathTakesItsCopiesAlongAndIsNotRecordedAgain()
        {
            var dictionary = new StreamingInternalDedupDictionary();
            dictionary.AddDataInternalDedup(Shared, @"c:\a");
            dictionary.AddDataInternalDedup(Shared, @"c:\b");

            CreateCopyInfo copies = dictionary.SplitDedupForSignature(Shared, @"C:\A");
            Assert.Equal(new[] { @"c:\a", @"c:\b" }, copies.Copies.ConvertAll(c => c.Path));

            Assert.True(dictionary.AddDataInternalDedup(Shared, @"c:\A"));
            dictionary.Compress();
            Assert.Null(dictionary.GetNextDataInternalDedup(Shared));
        }
    }
}
