/*
 * Answers questions about the calling user. The remote IP comes from the current WCF operation's
 * incoming message properties, while the user name and session id come through the injected API
 * environment's web environment.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using Ralsalia.Common;
using Web.Common;

namespace Web.Management.MirageApi.Core
{
    [Doc(@"RealUserEnvironment")]
    /// <exclude />
    public class RealUserEnvironment: IUserEnvironment
    {
        private readonly IApiEnvironment apiEnvironment;

        public RealUserEnvironment(IApiEnvironment env)
        {
            apiEnvironment = env;
        }

        [Doc(@"GetRemoteIpAddress")]
        public string GetRemoteIpAddress()
        {
            MessageProperties properties = OperationContext.Current.IncomingMessageProperties;
            // OperationContext.Current is only set inside a WCF service operation, so this must be
            // called while a request is being handled.
            RemoteEndpointMessageProperty endpointProperty = (RemoteEndpointMessageProperty)properties[RemoteEndpointMessageProperty.Name];
            return endpointProperty.Address;
        }

        [Doc(@"GetUserName")]
        public string GetUserName()
        {
            IUserData data = apiEnvironment.WebEnvironment.GetSessionData();
            return data.UserName;
        }

        [Doc(@"GetSessionId")]
        public string GetSessionId()
        {
            HttpSessionStateBase session = apiEnvironment.WebEnvironment.GetSession();
            return session.SessionID;
        }
    }
}
