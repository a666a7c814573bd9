using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.PresentationShell.Tests
{
    public class ManagementApiTests
    {
        private readonly Mock<IAdminApi> admin = new Mock<IAdminApi>();
        private PageProperties sent;

        [Fact]
        public void EventListPagesAndFetchesThroughTheAdminApi()
        {
            admin.Setup(a => a.NextEvents(It.IsAny<PageProperties>())).Callback<PageProperties>(p => sent = p)
                .Returns(new QueryPage<EventInfo>(new List<EventInfo>(), 3, 2, 120, true));
            var query = new ManagementApi(admin.Object).CreateEventQuery();

            var page = query.NextElements(new ConsolePageProperties { PageIndex = 2, PageSize = 50 });
            var ids = new List<EventId> { new EventId(7) };
            query.GetElements(ids);

            Assert.Equal(120, page.TotalElements);
            Assert.Equal(2, sent.PageIndex);
            Assert.Equal(50, sent.PageSize);
            admin.Verify(a => a.GetEvents(ids));
        }

        [Fact]
        public void CvdListAsksForCvdsWithNoArchiveDate()
        {
            admin.Setup(a => a.NextPvds(It.IsAny<PageProperties>())).Callback<PageProperties>(p => sent = p)
                .Returns(new QueryPage<ManagementCvdInfo>(new List<ManagementCvdInfo>(), 0, 1, 0, false));

            new ManagementApi(admin.Object).CreateCVDsQuery().NextElements(new ConsolePageProperties { PageSize = 10 });

            var archive = sent.Filter.FilterDescriptions.Single();
            Assert.Equal((int)ElementProperties.CVD_ARCHIVE_DATE, archive.Field);
            Assert.Equal(QueryFilterOperator.Eq, archive.Operator);
            Assert.Null(archive.Value);
        }

        [Fact]
        public void DeletingAcknowledgedEventsFiltersOnTheAcknowledgedFlag()
        {
            FilterExpression filter = null;
            admin.Setup(a => a.DeleteEventsByFilter(It.IsAny<FilterExpression>())).Callback<FilterExpression>(f => filter = f);

            new ManagementApi(admin.Object).DeleteAllAcknowledgedEvents();

            var ack = filter.FilterDescriptions.Single();
            Assert.Equal((int)ElementProperties.EVENT_ACK, ack.Field);
            Assert.Equal(true, ack.Value);
        }
    }
}
