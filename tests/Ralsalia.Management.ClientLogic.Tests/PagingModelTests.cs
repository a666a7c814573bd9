using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Management.ClientCommon.Views;
using Moq;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class PagingModelTests
    {
        private readonly Mock<IDomainQuery<ManagementCvdInfo, PvdId>> query = new Mock<IDomainQuery<ManagementCvdInfo, PvdId>>();
        private readonly ConsolePageProperties pageProperties = new ConsolePageProperties { PageSize = 2 };
        private readonly PagingModel<ManagementCvdInfo, PvdId> model;
        private readonly List<int> pagesAsked = new List<int>();

        public PagingModelTests()
        {
            var view = new Mock<IListView<ManagementCvdInfo>>();
            view.Setup(v => v.Columns).Returns(new List<ColumnInfo> { new CVDListViewBase.NameColumn(true) });
            model = new PagingModel<ManagementCvdInfo, PvdId>(query.Object, pageProperties,
                new CVDListViewBase.ManagementCvdInfoIdentityComparer(), new CVDListViewBase.ManagementCvdInfoContentComparer(view.Object),
                new ManagementCvdIdentityExtractor(), new ReflectionObjectCopier<ManagementCvdInfo>());
        }

        private static ManagementCvdInfo Cvd(long id, string name)
        {
            return new ManagementCvdInfo { PvdId = new PvdId(id), Name = name };
        }

        /// <summary>Three pages of two CVDs; a page index past the end gives the last page.</summary>
        private void ServeThreePages()
        {
            query.Setup(q => q.NextElements(It.IsAny<ConsolePageProperties>())).Returns((ConsolePageProperties p) =>
            {
                pagesAsked.Add(p.PageIndex);
                int index = System.Math.Min(p.PageIndex, 3);
                var elements = new List<ManagementCvdInfo> { Cvd(index * 2 - 1, "a"), Cvd(index * 2, "b") };
                return (IQueryPage<ManagementCvdInfo>)new QueryPage<ManagementCvdInfo>(elements, 3, index, 6, index < 3);
            });
        }

        [Fact]
        public void PagesMoveWithinTheirBoundsAndTheLastPageIsTheOneTheServerNames()
        {
            ServeThreePages();
            model.FirstPage();
            var second = model.NextPage();
            Assert.Equal(new long[] { 3, 4 }, second.PageElementsAfterChange.Select(c => c.PvdId.Id));
            Assert.Equal(2, second.PageIndex);
            Assert.True(second.NextPageAvailable);

            model.LastPage();
            Assert.Equal(int.MaxValue, pagesAsked.Last());
            Assert.Equal(3, pageProperties.PageIndex);

            model.FirstPage();
            model.PrevPage();
            Assert.Equal(new[] { 1, 2, int.MaxValue, 1, 1 }, pagesAsked);
        }

        [Fact]
        public void ARefreshRereadsTheShownCvdsByIdAndReportsTheChangedOnes()
        {
            ServeThreePages();
            model.FirstPage();
            query.Setup(q => q.GetElements(It.IsAny<IList<PvdId>>())).Returns((IList<PvdId> ids) =>
                Mock.Of<IQueryResult<ManagementCvdInfo>>(r => r.Elements == new List<ManagementCvdInfo> { Cvd(1, "a"), Cvd(2, "renamed") }));

            var refresh = model.RefreshPage(false);

            query.Verify(q => q.GetElements(It.Is<IList<PvdId>>(ids => ids.Select(i => i.Id).SequenceEqual(new long[] { 1, 2 }))));
            Assert.Equal(new long[] { 2 }, refresh.PageChangedElements.Select(c => c.PvdId.Id));
            Assert.Equal(new[] { 1 }, pagesAsked);
        }
    }
}
