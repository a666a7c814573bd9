using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Common.SerializedObjects.Tests
{
    public class XmlRoundTripTests
    {
        [Fact]
        public void PvdInfoSurvivesXmlRoundTripWithItsIdsVersionsAndFlags()
        {
            var info = new PvdInfo
            {
                PvdId = new PvdId(40000000001L),
                PendingBaseImageIdentifier = new ImageIdentifier(15, 7, new ImageVersion(2, 1)),
                ActualBaseImageIdentifier = ImageIdentifier.InvalidImageIdentifier,
                PendingLayers = new[] { new ImageIdentifier(16, 8, new ImageVersion(1, 3)) },
                MachineVersion = new ImageVersion(1, 4),
                PolicyIdentifier = new PolicyIdentifier(3, new ImageVersion(1, 0)),
                ActionFlags = (long)(ActionFlags.DownloadOnly | ActionFlags.DeviceProvisioning),
                Archives = new[] { new ArchiveItem { creationTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), imageVersion = new ImageVersion(1, 2) } },
                DomainInfos = new DomainInfo { MachineName = "pc1", DomainName = "corp", DomainMember = true },
                EnforceTimestamp = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc),
            };
            var serializer = new XmlSerializer(typeof(PvdInfo));
            var text = new StringWriter();
            serializer.Serialize(text, info);

            var back = (PvdInfo)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal(info, back);
            Assert.Equal(15, back.PendingBaseImageIdentifier.Guid);
            Assert.Equal("pc1", back.DomainInfos.MachineName);
            Assert.True(((ActionFlags)back.ActionFlags).HasFlag(ActionFlags.Provisioning));
        }

        [Fact]
        public void PvdInfoCloneKeepsDomainInfoAndReferenceFlag()
        {
            var info = new PvdInfo { PvdId = new PvdId(7), Reference = true, DomainInfos = new DomainInfo { MachineName = "pc1", DomainName = "corp" } };
            var clone = info.Clone();
            Assert.True(clone.Reference);
            Assert.Equal("pc1", clone.DomainInfos.MachineName);
        }

        [Fact]
        public void WorkQueueEntityInfoSurvivesXmlRoundTripWithItsPvdIdsAndOwner()
        {
            var info = new WorkQueueEntityInfo { ID = 5, Type = WorkTasks.Reserved, Dispatcher = TaskDispatcherType.ServerTask, Owner = 3, PvdId = new List<PvdId> { new PvdId(7), new PvdId(8) } };
            var serializer = new XmlSerializer(typeof(WorkQueueEntityInfo));
            var text = new StringWriter();
            serializer.Serialize(text, info);

            var back = (WorkQueueEntityInfo)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal(3, back.Owner);
            Assert.Equal(new[] { 7L, 8L }, back.PvdId.Select(p => p.Id));
        }
    }
}
