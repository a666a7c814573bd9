using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Common.SerializedObjects.Tests
{
    public class ValueRuleTests
    {
        [Fact]
        public void DriversParsedTwiceFromOneSetupFileCountOnceInASet()
        {
            var before = new HashSet<InfInfo> { new InfInfo { InfName = "a.inf", ClassGUID = "{1}", Version = "1.0", DateString = "06/21/2006" } };
            Assert.Contains(new InfInfo { InfName = "a.inf", ClassGUID = "{1}", Version = "1.0", DateString = "06/21/2006" }, before);
            Assert.DoesNotContain(new InfInfo { InfName = "a.inf", ClassGUID = "{1}", Version = "2.0", DateString = "06/21/2006" }, before);
        }

        [Fact]
        public void DotNetVersionsOrderNumericallyThenByServicePack()
        {
            var versions = new[] { new DotNetVersion("4.10", 0), new DotNetVersion("4.5.1", 2), new DotNetVersion("4.5.1", 1) };
            Assert.Equal(new DotNetVersion("4.10", 0), versions.Max());
            Assert.Equal(new DotNetVersion("4.5.1", 1), versions.Min());
            Assert.Equal(3, new HashSet<DotNetVersion>(versions.Concat(new[] { new DotNetVersion("4.10", 0) })).Count);
        }

        [Fact]
        public void CollectionsWithRepeatedItemsAreEquivalentOnlyWithTheSameCounts()
        {
            Assert.True(CollectionAsserter.AreEquivalent(new[] { "a", "a", "b" }, new[] { "a", "b", "a" }));
            Assert.False(CollectionAsserter.AreEquivalent(new[] { "a", "a", "b" }, new[] { "a", "b", "b" }));
        }

        [Fact]
        public void MongoNodeCopyOnAnotherPortKeepsHostAndServer()
        {
            var node = new MongoServerNode { Id = 4, ServerId = 2, HostName = "db1", Port = 27017, ServiceName = "mongo" };
            var copy = MongoServerNode.Copy(node, newPort: 40001);
            Assert.Equal("db1", copy.HostName);
            Assert.Equal(2, copy.ServerId);
            Assert.Equal(40001, copy.Port);
        }

        [Fact]
        public void PvdCloneKeepsUniqueIdInstanceAndScanState()
        {
            var scan = new System.DateTime(2020, 5, 6);
            var clone = new Pvd { UniqueId = "u-1", RvmInstanceId = "i-9", LastScanTime = scan, PendingScanCheck = true }.Clone();
            Assert.Equal("u-1", clone.UniqueId);
            Assert.Equal("i-9", clone.RvmInstanceId);
            Assert.Equal(scan, clone.LastScanTime);
            Assert.True(clone.PendingScanCheck);
        }

        private class KeepingSerializer : ISimpleSerializer
        {
            public IDictionary<string, object> Last;
            public IEnumerable<string> FromString(string s) { throw new System.NotSupportedException(); }
            public string SerializeToString<T>(IList<T> list) { return string.Join(",", list); }
            public string EncodeParameters(IDictionary<string, object> parameters) { Last = parameters; return "encoded"; }
            public IDictionary<string, string> DecodeParameters(string serializedData) { throw new System.NotSupportedException(); }
        }

        [Fact]
        public void UploadCommitKeepsItsEnforceTimestampWhenDriversTimeIsSet()
        {
            var serializer = new KeepingSerializer();
            UploadCommit.SimpleSerializer = serializer;
            var enforce = new System.DateTime(2020, 1, 2);
            var commit = new UploadCommit(null, null, enforce, true);

            commit.SetActualDrivers(new System.DateTime(2021, 3, 4));

            Assert.Equal(enforce, commit.GetEnforceTimestamp());
            Assert.Equal(enforce, serializer.Last["KeyEnforceTimestamp"]);
            Assert.Equal(new System.DateTime(2021, 3, 4), commit.GetActualDrivers());
        }
    }
}
