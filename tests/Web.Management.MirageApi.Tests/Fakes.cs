using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;
using Web.Common.WebEnv;
using Web.Common.WebEnv.Test;
using Web.Management.MirageApi.Core;

namespace Web.Management.MirageApi.Tests
{
    /// <summary>
    /// The management server's admin API as the tests set it: each call goes to the handler
    /// registered under the method's name and is recorded; a call without one fails.
    /// </summary>
    public class FakeAdminApi : RealProxy
    {
        public readonly Dictionary<string, Func<object[], object>> Handlers = new Dictionary<string, Func<object[], object>>();
        public readonly List<KeyValuePair<string, object[]>> Calls = new List<KeyValuePair<string, object[]>>();

        public FakeAdminApi() : base(typeof(IAdminApiLoader))
        {
        }

        public FakeAdminApi On(string method, Func<object[], object> handler)
        {
            Handlers[method] = handler;
            return this;
        }

        public object[] Args(string method)
        {
            return Calls.FindLast(c => c.Key == method).Value;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            if (call.MethodName == "Dispose")
            {
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
            Calls.Add(new KeyValuePair<string, object[]>(call.MethodName, call.InArgs));
            Func<object[], object> handler;
            if (!Handlers.TryGetValue(call.MethodName, out handler))
            {
                return new ReturnMessage(new NotImplementedException(call.MethodName), call);
            }
            try
            {
                return new ReturnMessage(handler(call.InArgs), null, 0, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }

        public static QueryPage<T> Page<T>(params T[] elements)
        {
            return new QueryPage<T>(elements, 1, 1, elements.Length, false);
        }
    }

    /// <summary>
    /// ApiLogic's environments as the application start sets them, with the fake admin API and
    /// the test web environment in place of the management server and the ASP.NET session.
    /// </summary>
    public class Environment : IApiEnvironment, IUserEnvironment
    {
        public readonly FakeAdminApi Admin = new FakeAdminApi();

        public Environment()
        {
            ApiLogic.ApiEnvironment = this;
            ApiLogic.UserEnvironment = this;
            TestWebEnvParameters.LoginProp = true;
        }

        public IAdminApiLoader ConnectAdminApi()
        {
            return (IAdminApiLoader)Admin.GetTransparentProxy();
        }

        public IWebEnv WebEnvironment
        {
            get { return TestWebEnv.Instance; }
        }

        public string GetRemoteIpAddress()
        {
            return "127.0.0.1";
        }

        public string GetUserName()
        {
            return "user";
        }

        public string GetSessionId()
        {
            return "session";
        }
    }
}
