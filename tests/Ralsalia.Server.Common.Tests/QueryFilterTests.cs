using System;
using System.Linq;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Filter;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class QueryFilterTests
    {
        internal static Container Device(string name, ContainerMode state = ContainerMode.Resumed, ContainerState attributes = ContainerState.Connected,
            bool proxy = false, bool pause = false, int os = 0, long bytes = 0)
        {
            return new Container { MachineName = name, State = state, Attributes = attributes, Proxy = proxy, ProxyPause = pause,
                OSVersion = os, UploadTotalByteCount = bytes };
        }

        internal static FilterExpression Expression(FilterExpression expression, params object[] parts)
        {
            foreach (var part in parts)
            {
                if (part is FilterDescription)
                    expression.FilterDescriptions.Add((FilterDescription)part);
                else
                    expression.FilterExpressions.Add((FilterExpression)part);
            }
            return expression;
        }

        internal static FilterDescription Where(ElementProperties field, QueryFilterOperator op, object value)
        {
            return new FilterDescription(field, op, value);
        }

        internal static long[] Ids(ISession session, FilterExpression filter)
        {
            ICriteria criteria = session.CreateCriteria<Container>();
            QueryFilterManager.Instance.ApplyFilters(session, criteria, filter);
            return criteria.List<Container>().Select(r => r.ContainerId.Id).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void FilteredSortedPageHoldsTheMatchingRowsInColumnOrder()
        {
            using (var session = QueryTestDatabase.Open(Device("lab-a"), Device("office"), Device("lab-c"),
                Device("lab-b"), Device("lab-d")))
            {
                ICriteria criteria = session.CreateCriteria<Container>();
                var manager = QueryFilterManager.Instance;
                manager.ApplyFilters(session, criteria, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Begins, "lab"),
                    Where(ElementProperties.CONTAINER_ID, QueryFilterOperator.Neq, 5L)));

                var sort = new SortDescription(ElementProperties.CONTAINER_MACHINE_NAME, ElementsOrder.DESCENDING);
                IQueryPage<Container> page = manager.GetNextPage<Container>(session, criteria, sort, 2, 2);

                Assert.Equal(new long[] { 1 }, page.Elements.Select(r => r.ContainerId.Id).ToArray());
                Assert.Equal(3, page.TotalElements);
                Assert.Equal(2, page.PageCount);
                Assert.Equal(2, page.PageIndex);
                Assert.False(page.NextPageAvailable);
            }
        }

        [Fact]
        public void PageIndexOutsideThePagesGivesTheNearestPage()
        {
            using (var session = QueryTestDatabase.Open(Device("a"), Device("b"), Device("c")))
            {
                var sort = new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.ASCENDING);
                var last = QueryFilterManager.Instance.GetNextPage<Container>(session, session.CreateCriteria<Container>(), sort, int.MaxValue, 2);
                var first = QueryFilterManager.Instance.GetNextPage<Container>(session, session.CreateCriteria<Container>(), sort, 0, 2);

                Assert.Equal(2, last.PageIndex);
                Assert.Equal(new long[] { 3 }, last.Elements.Select(r => r.ContainerId.Id).ToArray());
                Assert.Equal(1, first.PageIndex);
                Assert.True(first.NextPageAvailable);
            }
        }

        [Fact]
        public void PageOfAnIdIsThePageThatHoldsIt()
        {
            using (var session = QueryTestDatabase.Open(Device("e"), Device("d"), Device("c"), Device("b"), Device("a")))
            {
                var sort = new SortDescription(ElementProperties.CONTAINER_MACHINE_NAME, ElementsOrder.ASCENDING);
                var page = QueryFilterManager.Instance.GetPageOf<Container>(session, session.CreateCriteria<Container>(), sort, 2L, 2);

                Assert.Equal(2, page.PageIndex);
                Assert.Equal(new long[] { 3, 2 }, page.Elements.Select(r => r.ContainerId.Id).ToArray());
            }
        }

        [Fact]
        public void NestedExpressionsJoinByTheirOwnOperatorAndNorNegates()
        {
            using (var session = QueryTestDatabase.Open(Device("a"), Device("b"), Device("c"), Device("d")))
            {
                var either = Expression(new FilterOrExpression(),
                    Where(ElementProperties.CONTAINER_ID, QueryFilterOperator.Lt, 2L),
                    Where(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Eq, "d"));

                Assert.Equal(new long[] { 1, 4 }, Ids(session, Expression(FilterExpressions.And(), either)));
                Assert.Equal(new long[] { 2, 3 }, Ids(session, Expression(new FilterNorExpression(), either.FilterDescriptions.ToArray())));
            }
        }

        [Fact]
        public void OperatorTheColumnDoesNotOfferIsRefused()
        {
            using (var session = QueryTestDatabase.Open())
            {
                var filter = Expression(FilterExpressions.And(), Where(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Gt, "a"));
                Assert.Throws<ApplicationException>(() => Ids(session, filter));
            }
        }

        [Fact]
        public void SubstringSearchTakesWildcardsLiterally()
        {
            using (var session = QueryTestDatabase.Open(Device("a_b"), Device("axb"), Device("50%"), Device("500")))
            {
                Assert.Equal(new long[] { 1 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Contains, "_"))));
                Assert.Equal(new long[] { 3 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Ends, "%"))));
            }
        }

        [Fact]
        public void SizeInMegabytesMatchesTheBytesWithinHalfAMegabyte()
        {
            const long mb = 1024 * 1024;
            using (var session = QueryTestDatabase.Open(Device("a", bytes: 15 * mb), Device("b", bytes: 15 * mb + mb / 4),
                Device("c", bytes: 16 * mb), Device("d", bytes: 14 * mb)))
            {
                Assert.Equal(new long[] { 1, 2 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT, QueryFilterOperator.Eq, 15.2f))));
                Assert.Equal(new long[] { 3 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT, QueryFilterOperator.Gt, 15.2f))));
            }
        }

        private static BaseImage Image(int major, int minor)
        {
            return new BaseImage { BIID = 7, MajorVersion = major, MinorVersion = minor };
        }

        [Fact]
        public void VersionsCompareByMajorThenMinor()
        {
            using (var session = QueryTestDatabase.Open(Image(2, 0), Image(1, 10), Image(1, 5), Image(1, 9)))
            {
                Func<FilterExpression, int[]> ids = filter =>
                {
                    ICriteria criteria = session.CreateCriteria<BaseImage>();
                    QueryFilterManager.Instance.ApplyFilters(session, criteria, filter);
                    return criteria.List<BaseImage>().Select(r => r.ID).OrderBy(i => i).ToArray();
                };
                Assert.Equal(new[] { 1, 2 }, ids(Expression(FilterExpressions.And(),
                    Where(ElementProperties.BASE_IMAGE_VERSION, QueryFilterOperator.Gt, new ImageVersion(1, 9)))));
                Assert.Equal(new[] { 1, 2, 3 }, ids(Expression(FilterExpressions.And(),
                    Where(ElementProperties.BASE_IMAGE_VERSION, QueryFilterOperator.Neq, new ImageVersion(1, 9)))));
            }
        }

        [Fact]
        public void ConnectionStateAndProxyStateMapOntoTheirTwoStoredFields()
        {
            using (var session = QueryTestDatabase.Open(Device("a", (ContainerMode)2, ContainerState.Disconnected), Device("b", (ContainerMode)2),
                Device("c", attributes: ContainerState.Disconnected, proxy: true), Device("d", proxy: true, pause: true)))
            {
                Assert.Equal(new long[] { 1 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_CONNECTION_STATE, QueryFilterOperator.Eq, ContainerCompositeState.Connected))));
                Assert.Equal(new long[] { 2 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_CONNECTION_STATE, QueryFilterOperator.Eq, ContainerCompositeState.Disconnected))));
                Assert.Equal(new long[] { 4 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_PROXY, QueryFilterOperator.Eq, ProxyState.Paused))));
                Assert.Equal(new long[] { 1, 2, 4 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_PROXY, QueryFilterOperator.Neq, ProxyState.Enabled))));
            }
        }

        [Fact]
        public void ProjectedQueryCountsPerGroupSortedByTheCount()
        {
            using (var session = QueryTestDatabase.Open(Device("a", os: 1), Device("b", os: 3), Device("c", os: 2),
                Device("d", os: 2)))
            {
                var byOs = new ProjectionDescription { Field = ElementProperties.CONTAINER_OS_VERSION, Projection = ProjectionProperties.GROUP_PROJECTION, Directive = ProjectionDirective.GroupByField };
                var count = new ProjectionDescription { Field = ElementProperties.CONTAINER_ID, Projection = ProjectionProperties.COUNT_PROJECTION, Directive = ProjectionDirective.Function };
                var projections = new ProjectionExpression(new[] { byOs, count });
                ICriteria criteria = session.CreateCriteria<Container>();
                var manager = new ProjectedQueryFilterManager();
                manager.ApplyFilters(session, criteria, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_ID, QueryFilterOperator.Gt, 1L)));
                manager.ApplyProjections(session, criteria, projections);
                manager.ApplySorting(criteria, new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.DESCENDING, count), projections);

                var page = manager.GetNextPage<object[]>(session, criteria, null, 1, 10);
                var rows = page.Elements.Select(new ProjectionTransformer().WrapToSerializableType)
                    .Select(r => r.ColumnValues.Select(c => c.GetValue()).ToArray()).ToArray();

                Assert.Equal(new[] { new object[] { 2, 2 }, new object[] { 3, 1 } }, rows);
                Assert.Equal(2, page.TotalElements);
            }
        }
    }
}
