using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;
using Web.Management.Controllers.Rvm.Admin;
using Web.Management.Controllers.Rvm.Ver1_0;
using Web.Management.Controllers.Adapter;
using Web.Management.Core.Filters;
using Web.Management.Core.History;
using Web.Management.Core.Rvm;
using Web.Management.Core.Utils;
using Xunit;

namespace Web.Management.Tests
{
    public class RulesTests
    {
        [Fact]
        public void RvmFaultsBecomeTheClientsMessageKeys()
        {
            Assert.Equal("rvm.instances.registerInstanceFailed.instanceNotFound",
                RvmMessageIds.GetMessageId(ServerEventMajorCode.REGISTER_RVM_INSTANCE_FAILED, ServerEventMinorCode.NO_RVM_INSTANCE_FOUND));
            Assert.Equal("rvm.entitlements.getSourceVmsForUserFailed.generalError",
                RvmMessageIds.GetMessageId(ServerEventMajorCode.GET_SOURCE_VMS_FOR_USER_FAILED, ServerEventMinorCode.NONE));
            Assert.Equal("rvm.generalError", RvmMessageIds.GetMessageId(ServerEventMajorCode.IMPORT_DRIVERS_COMPLETED, ServerEventMinorCode.NO_RVM_INSTANCE_FOUND));
            Assert.Equal("rvm.accountLocked", RvmMessageIds.GetBadCredentialsMessageId(1909));
        }

        [Fact]
        public void RequestPathPicksTheApplicationAndItsRoles()
        {
            Assert.Equal(ApplicationResolver.Rvm, ApplicationResolver.GetPrefixFromPath("/Rvm/Home/Index"));
            Assert.Null(ApplicationResolver.GetPrefixFromPath("/Home"));
            Assert.True(ApplicationResolver.ResloveApplication("app").HasEnoughPermissions(BuiltInRoles.WebHelpDesk));
            Assert.False(ApplicationResolver.ResloveApplication(ApplicationResolver.Rvm).HasEnoughPermissions(BuiltInRoles.WebHelpDesk));
            Assert.True(ApplicationResolver.ResloveApplication(ApplicationResolver.SelfServicePortal).HasEnoughPermissions(BuiltInRoles.RestrictedVmUser));
        }

        private static HttpActionContext Call(ApiController controller, string version)
        {
            var request = new HttpRequestMessage();
            if (version != null)
            {
                request.Headers.Add("Api-Version", version);
            }
            var context = new HttpControllerContext { Controller = controller, Request = request };
            return new HttpActionContext(context, new ReflectedHttpActionDescriptor());
        }

        [Fact]
        public void RestApiRejectsClientsOlderThanTheServersApiVersion()
        {
            var filter = new ApiVersionFilterAttribute();
            filter.OnActionExecuting(Call(new SourceVmsController(), "2.1"));
            Assert.Throws<ApiVersionMismatchException>(() => filter.OnActionExecuting(Call(new SourceVmsController(), "1.9")));
            Assert.Throws<ApiVersionMismatchException>(() => filter.OnActionExecuting(Call(new SourceVmsController(), null)));
            // The page API and the controllers marked IgnoreApiVersion are not checked.
            filter.OnActionExecuting(Call(new VersionController(), null));
            filter.OnActionExecuting(Call(new AdapterController(), null));
            filter.OnActionExecuting(Call(new AdminSourceVmsController(), null));
        }

        [Fact]
        public void HistoryShowsAssignmentStatesAsTaskStatuses()
        {
            Assert.Equal(TaskStatusCode.Running, Helper.GetAsTaskStatusCode(AssignmentStatus.Throttled));
            Assert.Equal(TaskStatusCode.Done, Helper.GetAsTaskStatusCode(AssignmentStatus.Done));
            Assert.Equal(TaskStatusCode.Failed, Helper.GetAsTaskStatusCode(AssignmentStatus.Rejected));
            Assert.Equal(TaskStatusCode.Canceled, Helper.GetAsTaskStatusCode(AssignmentStatus.Cancelled));
            Assert.Throws<System.ArgumentException>(() => Helper.GetAsTaskStatusCode(AssignmentStatus.Total));
        }

        [Fact]
        public void UploadLongerThanItsLimitIsRefused()
        {
            ValidationUtils.ValidateUploadStreamLength(1048576L, 1048576L);
            Assert.Throws<System.Exception>(() => ValidationUtils.ValidateUploadStreamLength(1048577L, 1048576L));
        }
    }
}
