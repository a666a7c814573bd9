using System;
using System.Linq;
using Ralsalia.Common.Filter;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class FilterTests
    {
        [Fact]
        public void HandlerOfAColumnIsTheClassMarkedForItAndOffersItsKindsOperators()
        {
            IFilterSupportedActionsHandler handler = FilterSupportedActionsHandlerFactory.GetHandler(ElementProperties.POLICY_NAME);
            Assert.IsType<PolicyNameSupportedActionsHandler>(handler);
            Assert.Contains(QueryFilterOperator.Contains, handler.SupportedActions);
            Assert.DoesNotContain(QueryFilterOperator.Gt, handler.SupportedActions);

            var numeric = FilterSupportedActionsHandlerFactory.GetHandler(ElementProperties.POLICY_CVD_NUMBER);
            Assert.Contains(QueryFilterOperator.Le, numeric.SupportedActions);
            Assert.DoesNotContain(QueryFilterOperator.Contains, numeric.SupportedActions);
        }

        [Fact]
        public void OperatorDisplayTextParsesBackToItsCode()
        {
            var op = new QueryFilterOperator();
            foreach (short code in op.Values)
            {
                Assert.Equal(code, op.FromString(op.ToString(code)));
            }
            Assert.Throws<ApplicationException>(() => op.FromString("about"));
        }
    }
}
