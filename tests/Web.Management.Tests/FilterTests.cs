using System.Linq;
using Newtonsoft.Json;
using Ralsalia.Agent.Tests;
using Newtonsoft.Json.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Web.Common;
using Web.Common.WebEnv.Test;
using Web.Management.Controllers;
using Web.Management.Core.Search;
using Web.Management.Core.Serializer;
using Xunit;

namespace Web.Management.Tests
{
    /// <summary>
    /// The grid's filter tree, as a grid posts it, turned into the management server's filter and
    /// written back to the browser.
    /// </summary>
    public class FilterTests
    {
        private static FilterData Leaf(ElementProperties field, QueryFilterOperator.Codes op, object value)
        {
            return new FilterData { Field = (int)field, Operator = (int)op, Value = value };
        }

        [Fact]
        public void GridFilterAndStatusFilterAreJoinedWithAnd()
        {
            var grid = new GridParams
            {
                FilterData = new FilterData
                {
                    Field = NewFilterExpressionBuilder.Or,
                    Children = new[] { Leaf(ElementProperties.CVD_ID, QueryFilterOperator.Codes.Eq, 5), Leaf(ElementProperties.CVD_ID, QueryFilterOperator.Codes.Eq, 7) }
                },
                StatusFilter = new[] { RecordStatus.ReferencedCvds }
            };

            var expression = NewFilterExpressionBuilder.BuildFilterExpression(grid);

            Assert.IsType<FilterAndExpression>(expression);
            var or = expression.FilterExpressions[0];
            Assert.IsType<FilterOrExpression>(or);
            Assert.Equal(new object[] { 5L, 7L }, or.FilterDescriptions.Select(d => d.Value).ToArray());
            Assert.Equal((int)ElementProperties.CVD_IS_REFERENCE, expression.FilterExpressions[1].FilterExpressions[0].FilterDescriptions[0].Field);
        }

        [Fact]
        public void TheArchivedStatusAsksForAnArchiveDateAndTheAssignedStatusForNone()
        {
            System.Func<RecordStatus, QueryFilterOperator> archive = status => NewFilterExpressionBuilder
                .BuildFilterExpression(new GridParams { StatusFilter = new[] { status } }).FilterExpressions[0].FilterDescriptions
                .Single(d => d.Field == (int)ElementProperties.CVD_ARCHIVE_DATE).Operator;

            Assert.Equal(QueryFilterOperator.Neq, archive(RecordStatus.ArchivedCvds));
            Assert.Equal(QueryFilterOperator.Neq, archive(RecordStatus.ArchivedReferenceCvds));
            Assert.Equal(QueryFilterOperator.Eq, archive(RecordStatus.AssignedCvds));
        }

        [Fact]
        public void EmptyGroupsAndNoStatusGiveAnEmptyFilter()
        {
            var grid = new GridParams { FilterData = new FilterData { Field = NewFilterExpressionBuilder.And, Children = new FilterData[0] } };
            Assert.True(NewFilterExpressionBuilder.BuildFilterExpression(grid).IsEmpty());
            Assert.True(NewFilterExpressionBuilder.BuildFilterExpression((GridParams)null).IsEmpty());
        }

        [Fact]
        public void UnknownFieldFailsTheRequest()
        {
            var grid = new GridParams { FilterData = Leaf((ElementProperties)999999, QueryFilterOperator.Codes.Eq, 1) };
            Assert.Throws<System.Exception>(() => NewFilterExpressionBuilder.BuildFilterExpression(grid));
        }

        [Fact]
        public void NonSystemVolumeListAsksForRegularVolumesOnly()
        {
            var proxy = new Stub<IWebProxy>();
            TestWebEnvParameters.IWebProxyProp = proxy.Object;
            var controller = new VolumeController();
            typeof(BaseApiController).GetField("webEnvObj").SetValue(controller, TestWebEnv.Instance);

            controller.AllNoneSystemVolumes(new GridParams { Page = 1, Limit = 20 });

            var filter = ((PageProperties)proxy.CallsTo("NextVolumes").Single()[0]).Filter;
            var volumeType = filter.FilterDescriptions.Single(d => d.Field == (int)ElementProperties.VOLUME_VOLUME_TYPE);
            Assert.Equal(QueryFilterOperator.Eq, volumeType.Operator);
            Assert.Equal(VolumeType.Regular, volumeType.Value);
        }

        [Fact]
        public void FilterExpressionIsWrittenBackAsTheGridsFilterTree()
        {
            var expression = FilterExpressions.And(
                new FilterDescription(ElementProperties.CVD_NAME, QueryFilterOperator.Contains, "bob"),
                new FilterDescription(ElementProperties.CVD_IS_REFERENCE, QueryFilterOperator.Eq, true));

            var json = JObject.Parse(JsonConvert.SerializeObject(expression, SerializationSettings.DefaultSettings));

            Assert.Equal(NewFilterExpressionBuilder.And, (int)json["Field"]);
            Assert.Equal((int)ElementProperties.CVD_NAME, (int)json["Children"][0]["Field"]);
            Assert.Equal(QueryFilterOperator.Contains.CodeValue, (int)json["Children"][0]["Operator"]);
            Assert.Equal("True", (string)json["Children"][1]["Value"]);
        }
    }
}
