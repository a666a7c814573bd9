/*
 * Turns exceptions escaping the service's operations into fault replies and logs them.
 * ErrorServiceBehavior, applied as an attribute, adds one SvcErrorHandler to every channel
 * dispatcher of the host. For each failure, the runtime calls ProvideFault to shape the reply and
 * HandleError to log. ProvideFault leaves a FaultException over a MethodFault type untouched and
 * wraps anything else in a MethodFault built by TypesConverter.
 */
namespace Web.Management.MirageApi.Core
{
    using System;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;

    using Faults;

    using Ralsalia.Common.Logger;

    public class SvcErrorHandler : IErrorHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SvcErrorHandler));
        /// <summary>
        /// The open generic FaultException&lt;&gt; definition, compared with the generic definition
        /// of each ancestor while walking an exception's type chain.
        /// </summary>
        private static readonly Type faultExceptionBase = typeof (System.ServiceModel.FaultException<object>).GetGenericTypeDefinition();

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // A FaultException<T> whose T is a MethodFault type already carries its detail, so
            // leaving fault unset keeps the runtime's own fault for it.
            if (IsApiReportedFault(error))
            {
                // API reported exceptions are already handled
                return;
            }

            logger.Error("Translating an unexpected exception to RuntimeFault:", error);
            MethodFault methodFault = TypesConverter.ToMethodFault(error);
            var faultException = new System.ServiceModel.FaultException<MethodFault>(methodFault, new System.ServiceModel.FaultReason(methodFault.Message));
            // Builds the reply with the message version of the failed request and a wildcard
            // action.
            fault = Message.CreateMessage(version, faultException.CreateMessageFault(), "*");
        }

        private static bool IsApiReportedFault(Exception error)
        {
            var type = error.GetType();

            /* 
             * Raw type is used here to check whether a FaultException derives from FaultException<T> where T is MethodFault
             * Note that the method only answers 'true' for fault exceptions that have a MethodFault subclass as a generic argument
             */
            if (IsSubclassOfRawGeneric(faultExceptionBase, type))
            {
                var faultBase = type;
                // This loop cannot run past object, because IsSubclassOfRawGeneric has just found
                // a FaultException<> in this chain. For a subclass of
                // FaultException<AccessDenied>, the loop stops one step up and T is AccessDenied.
                while (!faultBase.IsGenericType || faultBase.GetGenericTypeDefinition() != faultExceptionBase)
                {
                    faultBase = faultBase.BaseType;
                }

                var faultType = faultBase.GetGenericArguments()[0];
                if (typeof (MethodFault).IsAssignableFrom(faultType))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsSubclassOfRawGeneric(Type generic, Type toCheck) 
        { 
            // Walks toCheck and its base types, comparing generic definitions so that
            // FaultException<AccessDenied> matches FaultException<>. Reaching null or object ends
            // the walk with false.
            while (toCheck != null && toCheck != typeof(object)) 
            { 
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck; 
                if (generic == cur) 
                { 
                    return true; 
                } 
                toCheck = toCheck.BaseType; 
            } 

            return false; 
        }

        public bool HandleError(Exception error)
        {
            logger.Error("Exception was thrown:", error);
            // Returning true marks the error as handled, so the runtime keeps the session and
            // instance context instead of aborting them.
            return true;
        }
    }

    public class ErrorServiceBehavior : Attribute, System.ServiceModel.Description.IServiceBehavior
    {
        public void Validate(System.ServiceModel.Description.ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(System.ServiceModel.Description.ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<System.ServiceModel.Description.ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(System.ServiceModel.Description.ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            // The handler holds no instance state, so one object is added to every dispatcher.
            var channelDispatcher = new SvcErrorHandler();
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                dispatcher.ErrorHandlers.Add(channelDispatcher);
            }
        }
    }
}
