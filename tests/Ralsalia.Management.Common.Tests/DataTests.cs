using System;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common.DisplayEnum;
using Xunit;

namespace Ralsalia.Management.Common.Tests
{
    public class DataTests
    {
        private static FilterDescription Description(ElementProperties field, object value)
        {
            return new FilterDescription(field, QueryFilterOperator.Eq, value);
        }

        [Fact]
        public void FilterRowsAreJoinedWithAndAndARowsExpressionReplacesItsDescription()
        {
            var plain = Description(ElementProperties.CVD_NAME, "a");
            var shown = Description(ElementProperties.CVD_NAME, "b");
            var expression = new FilterOrExpression();
            var rows = new FiltersControlRows();
            rows.RowDescriptions.Add(new FilterDescriptionOrFilterExpression(plain));
            rows.RowDescriptions.Add(new FilterDescriptionOrFilterExpression(shown, expression));

            FilterAndExpression and = rows.GetQueryExpression();

            Assert.Equal(new[] { plain }, and.FilterDescriptions);
            Assert.Equal(new FilterExpression[] { expression }, and.FilterExpressions);
        }

        [Fact]
        public void AFilterIsWrittenWithItsSubExpressionsInParenthesesFirst()
        {
            var a = Description(ElementProperties.CVD_NAME, "a");
            var b = Description(ElementProperties.CVD_NAME, "b");
            var c = Description(ElementProperties.CVD_ID, 1);
            var or = new FilterOrExpression();
            or.FilterDescriptions.Add(a);
            or.FilterDescriptions.Add(b);
            var and = FilterExpressions.And();
            and.FilterDescriptions.Add(c);
            and.FilterExpressions.Add(or);

            Assert.Equal("(" + TextUtils.Format(a) + " or " + TextUtils.Format(b) + ") and " + TextUtils.Format(c),
                         TextUtils.Format(and));
            Assert.EndsWith(" 1", TextUtils.Format(c));
        }

        [Fact]
        public void ABandwidthLimitNeedsOneTargetNonNegativeRatesOrderedTimesAndRealDays()
        {
            Assert.True(new SubnetBandwidthLimitInfo(null, "Branch", 100, 0, "08:00", "17:00", "Mon, Wed").IsValid);
            Assert.True(new SubnetBandwidthLimitInfo(SubnetBandwidthLimitInfo.GlobalSubnetMaskV4, null, null, null, null, null, null).IsValid);
            Assert.False(new SubnetBandwidthLimitInfo("10.0.0.0/8", "Branch", 100, 100, null, null, null).IsValid);
            Assert.False(new SubnetBandwidthLimitInfo(null, "Branch", -1, 100, null, null, null).IsValid);
            Assert.False(new SubnetBandwidthLimitInfo(null, "Branch", 100, 100, "17:00", "08:00", null).IsValid);
            Assert.False(new SubnetBandwidthLimitInfo(null, "Branch", 100, 100, null, null, "Funday").IsValid);

            var fromByte = new SubnetBandwidthLimitInfo(null, "Branch", 100, 100, "08:00", "17:00", (byte)0x05);
            Assert.Equal("Mon, Wed", fromByte.DaysOfWeek);
            Assert.True(fromByte.IsValid);
        }

        [Fact]
        public void AValidationResultListsWarningsBeforeBlockersAndNamesUntitledProblemsByCode()
        {
            var result = new AssignmentCompatibilityValidationResult
            {
                ValidationProblems = new[]
                {
                    new ValidationProblem { Blocking = true, Title = "blocked" },
                    new ValidationProblem { Code = ValidationProblemCode.ViewAgentUserFlowChange }
                }
            };

            Assert.Equal(ValidationsResources.ViewAgentUserFlowChangeTitle + Environment.NewLine + "blocked", result.Description);
            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Blocked, result.Status);
            Assert.ThrowsAny<Exception>(() => result.Force(true));

            result.ValidationProblems = new[] { new ValidationProblem { Title = "warned" } };
            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Warn, result.Status);
            result.Force(true);
            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Ignored, result.Status);
        }

        [Fact]
        public void AnInstanceWithADomainIsReportedAsADomainMemberWithOrWithoutAnAdminUser()
        {
            var withAdmin = new RvmInstanceInfo { Domain = "corp.example", DomainAdmin = "admin" }.DomainInfo;
            var withoutAdmin = new RvmInstanceInfo { Domain = "corp.example" }.DomainInfo;
            var withoutDomain = new RvmInstanceInfo().DomainInfo;

            Assert.True(withAdmin.DomainMember);
            Assert.Equal("corp.example", withAdmin.DomainName);
            Assert.True(withoutAdmin.DomainMember);
            Assert.False(withoutDomain.DomainMember);
        }

        [Fact]
        public void DisplayEnumsLabelEveryMemberOfTheirEnum()
        {
            // Each of these throws when built if a member of its enum has no label of its own.
            new TaskNameStringEnum();
            new TransactionTypeStringEnum();
            new AssignmentStatusStringEnum();
            new EventSeverityStringEnum();
            new EventTypeStringEnum();
            new ProxyStateDisplayEnum();
            new RalsaliaPermissionsStringEnum();
        }
    }
}
