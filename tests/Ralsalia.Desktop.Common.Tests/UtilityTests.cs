using System;
using System.Runtime.InteropServices;
using Xunit;

namespace Ralsalia.Desktop.Common.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void SubtractArraysKeepsTheNewElementsInOrderAndHandlesMissingArrays()
        {
            Assert.Equal(new[] {"c", "e", "c"}, ArrayComparer.SubtractArrays(new[] {"a", "c", "e", "b", "c"}, new[] {"b", "a", "d"}));
            Assert.Empty(ArrayComparer.SubtractArrays<string>(null, new[] {"a"}));
            var fresh = new[] {1, 2};
            Assert.Same(fresh, ArrayComparer.SubtractArrays(fresh, null));
        }

        [Fact]
        public void DisplayInformationGivesAccountAndDomainFromTheParentheses()
        {
            string domain, account;
            UserDisplayInfo.Parse("John Smith (jsmith@NORTHAMERICA)", out domain, out account);
            Assert.Equal("jsmith", account);
            Assert.Equal("NORTHAMERICA", domain);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Header
        {
            public int Size;
            public short Kind;
        }

        [Fact]
        public void StructureToByteArrayGivesTheUnmanagedLayout()
        {
            var bytes = ConvertUtils.StructureToByteArray(new Header {Size = 0x01020304, Kind = 7});
            Assert.Equal(new byte[] {4, 3, 2, 1, 7, 0}, bytes);
        }

        [Fact]
        public void WaitForPollsUntilThePredicateHolds()
        {
            int calls = 0;
            Assert.True(Timeouts.WaitFor(() => ++calls == 3, 1, 10000));
            Assert.Equal(3, calls);
        }

        [Fact]
        public void WaitForGivesTheLastValueOnceTheTimeoutPasses()
        {
            int calls = 0;
            Assert.False(Timeouts.WaitFor(() => { calls++; return false; }, 5, 30));
            Assert.True(calls >= 2);
            int result;
            Assert.Equal(1, Timeouts.WaitForExpectedReturn((out int r) => { r = 9; return 1; }, 2, 1, 0, out result));
            Assert.Equal(9, result);
        }

        [Fact]
        public void DisplayInformationWithABareDomainGivesTheNameBeforeTheParentheses()
        {
            string domain, account;
            UserDisplayInfo.Parse("JohnSmith (NORTHAMERICA)", out domain, out account);
            Assert.Equal("JohnSmith", account);
            Assert.Equal("NORTHAMERICA", domain);
        }
    }
}
