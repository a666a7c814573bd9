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
        internal static DeviceRow Device(long id, string name, int state = 0, long attributes = 0, bool proxy = false,
            bool pause = false, int major = 1, int minor = 0)
        {
            return new DeviceRow { id = id, machineName = name, state = state, attributes = attributes, proxy = proxy,
                proxyPause = pause, majorVersion = major, minorVersion = minor };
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
            ICriteria criteria = session.CreateCriteria<DeviceRow>();
            QueryFilterManager.Instance.ApplyFilters(session, criteria, filter);
            return criteria.List<DeviceRow>().Select(r => r.id).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void FilteredSortedPageHoldsTheMatchingRowsInColumnOrder()
        {
            using (var session = QueryTestDatabase.Open(Device(1, "lab-a"), Device(2, "office"), Device(3, "lab-c"),
                Device(4, "lab-b"), Device(5, "lab-d")))
            {
                ICriteria criteria = session.CreateCriteria<DeviceRow>();
                var manager = QueryFilterManager.Instance;
                manager.ApplyFilters(session, criteria, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_MACHINE_NAME, QueryFilterOperator.Begins, "lab"),
                    Where(ElementProperties.CONTAINER_ID, QueryFilterOperator.Neq, 5L)));

                var sort = new SortDescription(ElementProperties.CONTAINER_MACHINE_NAME, ElementsOrder.DESCENDING);
                IQueryPage<DeviceRow> page = manager.GetNextPage<DeviceRow>(session, criteria, sort, 2, 2);

                Assert.Equal(new long[] { 1 }, page.Elements.Select(r => r.id).ToArray());
                Assert.Equal(3, page.TotalElements);
                Assert.Equal(2, page.PageCount);
                Assert.Equal(2, page.PageIndex);
                Assert.False(page.NextPageAvailable);
            }
        }

        [Fact]
        public void PageIndexOutsideThePagesGivesTheNearestPage()
        {
            using (var session = QueryTestDatabase.Open(Device(1, "a"), Device(2, "b"), Device(3, "c")))
            {
                var sort = new SortDescription(ElementProperties.CONTAINER_ID, ElementsOrder.ASCENDING);
                var last = QueryFilterManager.Instance.GetNextPage<DeviceRow>(session, session.CreateCriteria<DeviceRow>(), sort, int.MaxValue, 2);
                var first = QueryFilterManager.Instance.GetNextPage<DeviceRow>(session, session.CreateCriteria<DeviceRow>(), sort, 0, 2);

                Assert.Equal(2, last.PageIndex);
                Assert.Equal(new long[] { 3 }, last.Elements.Select(r => r.id).ToArray());
                Assert.Equal(1, first.PageIndex);
                Assert.True(first.NextPageAvailable);
            }
        }

        [Fact]
        public void PageOfAnIdIsThePageThatHoldsIt()
        {
            using (var session = QueryTestDatabase.Open(Device(1, "e"), Device(2, "d"), Device(3, "c"), Device(4, "b"), Device(5, "a")))
            {
                var sort = new SortDescription(ElementProperties.CONTAINER_MACHINE_NAME, ElementsOrder.ASCENDING);
                var page = QueryFilterManager.Instance.GetPageOf<DeviceRow>(session, session.CreateCriteria<DeviceRow>(), sort, 2L, 2);

                Assert.Equal(2, page.PageIndex);
                Assert.Equal(new long[] { 3, 2 }, page.Elements.Select(r => r.id).ToArray());
            }
        }

        [Fact]
        public void NestedExpressionsJoinByTheirOwnOperatorAndNorNegates()
        {
            using (var session = QueryTestDatabase.Open(Device(1, "a"), Device(2, "b"), Device(3, "c"), Device(4, "d")))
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
            using (var session = QueryTestDatabase.Open(Device(1, "a_b"), Device(2, "axb"), Device(3, "50%"), Device(4, "500")))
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
            using (var session = QueryTestDatabase.Open(Sized(1, 15 * mb), Sized(2, 15 * mb + mb / 4), Sized(3, 16 * mb), Sized(4, 14 * mb)))
            {
                Assert.Equal(new long[] { 1, 2 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT, QueryFilterOperator.Eq, 15.2f))));
                Assert.Equal(new long[] { 3 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT, QueryFilterOperator.Gt, 15.2f))));
            }
        }

        private static DeviceRow Sized(long id, long bytes)
        {
            var row = Device(id, "s" + id);
            row.uploadTotalByteCount = bytes;
            return row;
        }

        [Fact]
        public void VersionsCompareByMajorThenMinor()
        {
            using (var session = QueryTestDatabase.Open(Device(1, "a", major: 2, minor: 0), Device(2, "b", major: 1, minor: 10),
                Device(3, "c", major: 1, minor: 5), Device(4, "d", major: 1, minor: 9)))
            {
                Assert.Equal(new long[] { 1, 2 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.BASE_IMAGE_VERSION, QueryFilterOperator.Gt, new ImageVersion(1, 9)))));
                Assert.Equal(new long[] { 1, 2, 3 }, Ids(session, Expression(FilterExpressions.And(),
                    Where(ElementProperties.BASE_IMAGE_VERSION, QueryFilterOperator.Neq, new ImageVersion(1, 9)))));
            }
        }

        [Fact]
        public void ConnectionStateAndProxyStateMapOntoTheirTwoStoredFields()
        {
            using (var session = QueryTestDatabase.Open(Device(1, "a", state: 2, attributes: 1), Device(2, "b", state: 2, attributes: 0),
                Device(3, "c", state: 0, attributes: 1, proxy: true), Device(4, "d", state: 0, proxy: true, pause: true)))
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
            using (var session = QueryTestDatabase.Open(Device(1, "a", major: 1), Device(2, "b", major: 3), Device(3, "c", major: 2),
                Device(4, "d", major: 2)))
            {
                var byMajor = new ProjectionDescription { Field = ElementProperties.BASE_IMAGE_VERSION, Projection = ProjectionProperties.GROUP_PROJECTION, Directive = ProjectionDirective.GroupByField };
                var count = new ProjectionDescription { Field = ElementProperties.CONTAINER_ID, Projection = ProjectionProperties.COUNT_PROJECTION, Directive = ProjectionDirective.Function };
                var projections = new ProjectionExpression(new[] { byMajor, count });
                ICriteria criteria = session.CreateCriteria<DeviceRow>();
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
