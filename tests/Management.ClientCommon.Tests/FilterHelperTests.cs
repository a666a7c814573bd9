using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Xunit;

namespace Management.ClientCommon.Tests
{
    public class FilterHelperTests
    {
        private static readonly DateTime Day = new DateTime(2020, 5, 4);
        private static readonly DateTime DayEnd = Day + new TimeSpan(0, 23, 59, 59, 999);

        private static FilterDescription Description(QueryFilterOperator op, object value)
        {
            return new FilterDescription(ElementProperties.TASK_START_TIME, op, value);
        }

        [Fact]
        public void OnADateMeansWithinTheDayAndIsShownAsTheSingleCondition()
        {
            var on = FilterHelper.GetFilterExpressionForSameDate(Day, QueryFilterOperator.Eq, ElementProperties.TASK_START_TIME);
            Assert.IsType<FilterAndExpression>(on.FilterExpression);
            Assert.Equal(new[] { Description(QueryFilterOperator.Ge, Day), Description(QueryFilterOperator.Le, DayEnd) },
                         on.FilterExpression.FilterDescriptions);
            Assert.Equal(Description(QueryFilterOperator.Eq, Day), on.FilterExpression.DisplayFilter);

            var notOn = FilterHelper.GetFilterExpressionForSameDate(Day, QueryFilterOperator.Neq, ElementProperties.TASK_START_TIME);
            Assert.IsType<FilterOrExpression>(notOn.FilterExpression);
            Assert.Equal(new[] { Description(QueryFilterOperator.Lt, Day), Description(QueryFilterOperator.Gt, DayEnd) },
                         notOn.FilterExpression.FilterDescriptions);

            var upTo = FilterHelper.GetFilterExpressionForSameDate(Day, QueryFilterOperator.Le, ElementProperties.TASK_START_TIME);
            Assert.Equal(Description(QueryFilterOperator.Le, DayEnd), upTo.FilterDescription);
        }

        [Fact]
        public void AListOfWordsBecomesContainsTermsJoinedByOrAndIsShownAsIn()
        {
            var filter = FilterHelper.GetFilterExpressionForIn(ElementProperties.CVD_NAME, "a, b;;c");
            Assert.IsType<FilterOrExpression>(filter.FilterExpression);
            Assert.Equal(new object[] { "a", "b", "c" }, filter.FilterExpression.FilterDescriptions.Select(d => d.Value).ToArray());
            Assert.All(filter.FilterExpression.FilterDescriptions, d => Assert.Equal(QueryFilterOperator.Contains, d.Operator));
            Assert.Equal(QueryFilterOperator.In, filter.FilterExpression.DisplayFilter.Operator);
        }

        [Fact]
        public void RowsComeFromTheDescriptionsAndFromTheShownConditionOfEachInnerExpression()
        {
            var plain = Description(QueryFilterOperator.Gt, Day);
            var shown = FilterHelper.GetFilterExpressionForSameDate(Day, QueryFilterOperator.Eq, ElementProperties.TASK_START_TIME).FilterExpression;
            var filter = FilterExpressions.And(plain);
            filter.FilterExpressions.Add(shown);
            filter.FilterExpressions.Add(FilterExpressions.Or(plain));

            var rows = FilterHelper.GetFiltersControlRows(filter).RowDescriptions.Select(r => r.FilterDescription).ToArray();

            Assert.Equal(new[] { plain, shown.DisplayFilter }, rows);
            Assert.Null(FilterHelper.GetFiltersControlRows(null));
        }

        [Fact]
        public void AfterADateLeavesOutTheWholeDay()
        {
            var after = FilterHelper.GetFilterExpressionForSameDate(Day, QueryFilterOperator.Gt, ElementProperties.TASK_START_TIME);
            Assert.Equal(Description(QueryFilterOperator.Gt, DayEnd), after.FilterDescription);
        }
    }
}
