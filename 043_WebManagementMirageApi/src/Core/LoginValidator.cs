/*
 * A WCF service behavior, usable as an attribute, that adds one shared message inspector to every
 * endpoint when the host builds its dispatch runtime. The inspector runs the logged-in check for
 * every incoming call except login.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Ralsalia.Common.Logger;

namespace Web.Management.MirageApi.Core
{
    public class LoginValidator : IDispatchMessageInspector
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LoginValidator));

        /// <summary>
        /// Runs before the operation is dispatched, so the login check covers every operation. The
        /// returned instanceContext is passed to BeforeSendReply as correlationState, which ignores
        /// it.
        /// </summary>
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            logger.DebugFormat("Got call to: {0}", request.Headers.Action);

            // Check if it's a login request
            if (!(IsLoginRequest(request)))
            {
                ApiLogic.VerifyUserLoggedIn();
            }

            return instanceContext;
        }

        private static bool IsLoginRequest(Message request)
        {
            // Matches on the action suffix, so any contract whose action ends in "/Login" skips
            // the check.
            return request.Headers.Action.EndsWith("/Login");
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }

    public class LoginValidatingBehaviour : Attribute, IServiceBehavior
    {
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // One instance serves all endpoints; it keeps no per-call state beyond the static
            // logger.
            var validator = new LoginValidator();
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(validator);
                }
            }
        }
    }
}
