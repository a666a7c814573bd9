using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Ralsalia.Management.Common;
using Web.Common.WebEnv.Test;
using Web.Management.MirageApi.Core;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;
using Xunit;

namespace Web.Management.MirageApi.Tests
{
    /// <summary>
    /// Login, the checks every call goes through, and the faults clients receive.
    /// </summary>
    public class ServiceTests
    {
        private readonly Environment env = new Environment();
        private readonly MitService service = new MitService();

        [Fact]
        public void LoginReportsTheServiceVersionAndTheBatchLimit()
        {
            var info = service.Login("dom\\user", "password");

            Assert.Equal(typeof(MitService).Assembly.GetName().Version.Major, info.Version.Major);
            Assert.Equal(500, info.BatchOperationMaximum);
        }

        [Fact]
        public void RefusedLoginIsAnInvalidLoginFault()
        {
            TestWebEnvParameters.LoginProp = false;

            Assert.Throws<FaultException<InvalidLogin>>(() => service.Login("dom\\user", "wrong"));
        }

        [Fact]
        public void BatchOverTheLimitIsRefusedBeforeTheServerIsCalled()
        {
            var ids = Enumerable.Range(1, 501).Select(i => new Id { IdValue = i }).ToArray();

            var error = Assert.Throws<ArgumentException>(() => service.Cvd_Sync(ids));
            Assert.Equal("cvdIds", error.ParamName);
            Assert.Empty(env.Admin.Calls);
        }

        [Fact]
        public void QueryIsCheckedAgainstTheOperationsFilterFields()
        {
            var otherField = new QueryDefinition { Filter = new QueryFilterEquals { Field = FilterField.CVD_NAME, Value = "a" } };
            var wrongFilterType = new QueryDefinition { Filter = new QueryFilterBeginsWith { Field = FilterField.VOLUME_ID, Value = new Id() } };
            var noPage = new QueryDefinition { Page = 0 };

            Assert.Throws<ArgumentException>(() => service.Volume_Query(otherField));
            Assert.Throws<ArgumentException>(() => service.Volume_Query(wrongFilterType));
            Assert.Throws<ArgumentException>(() => service.Volume_Query(noPage));
        }

        [Fact]
        public void UnexpectedErrorsReachTheClientAsTypedFaults()
        {
            var handler = new SvcErrorHandler();

            Assert.Equal("cvdIds", Detail<InvalidArgument>(handler, new ArgumentException("bad", "cvdIds")).ParameterName);
            // Reading the detail as a NotAuthenticated fails unless it is one.
            Detail<NotAuthenticated>(handler, new SessionNotAuthenticatedException("no session"));
            Assert.NotEmpty(Detail<RuntimeFault>(handler, new InvalidOperationException()).Message);

            Message reported = null;
            handler.ProvideFault(new FaultException<InvalidLogin>(new InvalidLogin("no")), MessageVersion.Soap11, ref reported);
            Assert.Null(reported);
        }

        private static T Detail<T>(SvcErrorHandler handler, Exception error)
        {
            Message fault = null;
            handler.ProvideFault(error, MessageVersion.Soap11, ref fault);
            return MessageFault.CreateFault(fault, int.MaxValue).GetDetail<T>();
        }
    }
}
