using System;
using System.Linq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common.Proxy;
using Web.Common.WebEnv.Test;
using Web.Management.Core.HtmlHelpers;
using Web.Management.Core.Search;
using Web.Management.Core.Serializer.Rvm.Ver1_0;
using Web.Management.Services.Rvm.Ver1_0;
using Xunit;

namespace Web.Management.Tests
{
    /// <summary>
    /// The RVM REST and page APIs: the policy dictionary and the services' queries over the RVM
    /// proxy, through the web environment's test seam.
    /// </summary>
    public class RvmTests
    {
        private readonly Stub<IWebRvmProxy> proxy = new Stub<IWebRvmProxy>();

        public RvmTests()
        {
            TestWebEnvParameters.IwebRvmProxyProp = proxy.Object;
        }

        private PageProperties PageSentTo(string method)
        {
            return (PageProperties)proxy.CallsTo(method).Single()[0];
        }

        [Fact]
        public void PolicyDictionaryRoundTripsThePolicyValues()
        {
            var settings = new RvmRestrictionSettings
            {
                ExpirationDate = new DateTime(2030, 5, 1, 12, 0, 0, DateTimeKind.Utc),
                AllowFileCopyOperations = true,
                ServerPolling = 30,
                ServerPollingUnits = TimeUnit.Hours,
                ServerUrl = "https://server/",
                WarningMessageText = "line a|b\nline c",
                WarningMessageTime = null,
                Revoked = true,
                MacAddress = 0x005056000001
            };

            string text = RvmConverters.GetPolicyDictionary(settings);
            var back = RvmConverters.GetPolicyDictionaryFromString(text);

            Assert.Contains("AllowFileCopyOperations = \"1\"", text);
            Assert.Contains("WarningMessageText = \"line a|7Cb|0Aline c\"", text);
            Assert.True(settings.Equals(back.RestrictionSettings));
            Assert.True(back.Revoked);
            Assert.Equal(settings.MacAddress, back.MacAddress);
        }

        [Fact]
        public void ExcludingObsoleteInstancesAndsTheCallersFilter()
        {
            var grid = new GridParams
            {
                Page = 1, Limit = 20,
                FilterData = new FilterData { Field = (int)ElementProperties.RVM_INSTANCE_MACHINE_NAME, Operator = NewFilterExpressionBuilder.EqualTo, Value = "pc" }
            };

            new InstancesService(TestWebEnv.Instance).GetInstancesExcludeObsolete(grid);

            var filter = PageSentTo("NextInstances").Filter;
            Assert.IsType<FilterAndExpression>(filter);
            Assert.Equal(new[] { (int)ElementProperties.RVM_INSTANCE_OBSOLETE, (int)ElementProperties.RVM_INSTANCE_MACHINE_NAME },
                filter.FilterDescriptions.Select(d => d.Field).ToArray());
            Assert.Equal(false, filter.FilterDescriptions[0].Value);
        }

        [Fact]
        public void AllInstancesLeaveObsoleteInstancesOut()
        {
            proxy.Answer("NextInstances", args => new QueryPage<RvmInstanceInfo>(new RvmInstanceInfo[0], 1, 1, 0, false));

            new InstancesService(TestWebEnv.Instance).GetAllInstances();

            var page = PageSentTo("NextInstances");
            var obsolete = page.Filter.FilterDescriptions.Single();
            Assert.Equal((int)ElementProperties.RVM_INSTANCE_OBSOLETE, obsolete.Field);
            Assert.Equal(false, obsolete.Value);
            Assert.Equal(1, page.PageIndex);
        }

        [Fact]
        public void MemberSearchMatchesTheNameOrAccountNamePrefix()
        {
            new EntitlementsService(TestWebEnv.Instance).SearchMembers("jo", 10, 2);

            var page = PageSentTo("NextActiveDirectoryUsersAndGroups");
            Assert.IsType<FilterOrExpression>(page.Filter);
            Assert.Equal(new[] { (int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME, (int)ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME },
                page.Filter.FilterDescriptions.Select(d => d.Field).ToArray());
            Assert.All(page.Filter.FilterDescriptions, d => Assert.Equal(QueryFilterOperator.Begins, d.Operator));
            Assert.Equal(10, page.PageSize);
            Assert.Equal(2, page.PageIndex);
        }

        [Fact]
        public void EntitlementFromPolicyTextCreatesItsPolicyFirst()
        {
            var policyGuid = Guid.NewGuid();
            proxy.Answer("CreateRestriction", args => new RvmRestriction { Guid = policyGuid, UsbPorts = ((RvmRestriction)args[0]).UsbPorts });
            var text = RvmConverters.GetPolicyDictionary(new RvmRestrictionSettings { UsbPorts = 2 });

            new EntitlementsService(TestWebEnv.Instance).CreateEntitlement("CORP\\jo", Guid.NewGuid(), text, "e", null, "url", null, null, false, false, 0, 0);

            var created = (RvmRestriction)proxy.CallsTo("CreateRestriction").Single()[0];
            Assert.Equal(2, created.UsbPorts);
            var entitlement = proxy.CallsTo("CreateEntitlement").Single();
            Assert.Equal(policyGuid, entitlement[2]);
            Assert.Equal("CORP\\jo", ((System.Collections.Generic.IList<ActiveDirectoryEntity>)entitlement[0])[0].Username);
        }

        [Fact]
        public void PageScriptsGetEveryApiControllerButTheBases()
        {
            Assert.Contains("NextInstances", ApiMap.Map["AdminInstances"]);
            Assert.Contains("GetInstancePolicies", ApiMap.Map["Instances"]);
            Assert.DoesNotContain(ApiMap.Map.Keys, name => name.Contains("`") || name == "BaseApi");
        }
    }
}
