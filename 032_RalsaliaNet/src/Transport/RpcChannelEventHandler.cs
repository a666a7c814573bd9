using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Joins a channel to both ends of a remote interface pair. Each incoming message is a call of
    /// the TIn method whose TransportOpcode matches its opcode, with the arguments under the keys
    /// "0", "1", ... as RpcBasicProxy writes them; the call goes to the dispatcher, and the next
    /// message is read afterwards unless the dispatcher reads it itself for that opcode. Outgoing
    /// calls go through the proxy, which is given the channel once it exists.
    /// </summary>
    public class RpcChannelEventHandler<TIn, TDispatcher, TOut, TProxy> : IChannelEventHandler
        where TDispatcher : TIn, IRpcDispatchable
        where TProxy : IRpcProxy, TOut
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RpcChannelEventHandler<TIn, TDispatcher, TOut, TProxy>));

        private static readonly IDictionary<MessageOpcode, MethodInfo> methods = MapMethods();

        private readonly TDispatcher dispatcher;
        private readonly TProxy proxy;

        public RpcChannelEventHandler(TDispatcher dispatcher, TProxy proxy)
        {
            this.dispatcher = dispatcher;
            this.proxy = proxy;
        }

        /// <summary>
        /// The proxy through which the local side calls the peer.
        /// </summary>
        public TOut CallbackProxy
        {
            get { return proxy; }
        }

        public void OnChannelCreated(IChannel newChannel)
        {
            proxy.TransportChannel = newChannel;
            dispatcher.OnConnect();
            newChannel.ReceiveNextMessage();
        }

        public void OnChannelCreationFailed(SocketError status)
        {
            dispatcher.OnConnectFailure(status);
        }

        public void OnDisconnect(AbortCompletedCallback callback)
        {
            dispatcher.OnDisconnect(callback);
        }

        public void OnCloseComplete()
        {
            logger.DebugFormat("Channel {0} closed", proxy.TransportChannel);
        }

        public void OnSendComplete(Token token, SocketError status)
        {
            proxy.InvokeExternalSendCompleteAction(token);
        }

        public void OnReceive(IMessage message)
        {
            MethodInfo method;
            if (!methods.TryGetValue(message.Command, out method))
            {
                logger.ErrorFormat("No {0} method for message {1}; message dropped", typeof(TIn).Name, message);
                proxy.TransportChannel.ReceiveNextMessage();
                return;
            }

            try
            {
                method.Invoke(dispatcher, GetArguments(method, message));
            }
            catch (TargetInvocationException e)
            {
                Exception inner = e.InnerException ?? e;
                if (ExceptionUtils.IsExceptionFatal(inner))
                {
                    throw inner;
                }
                logger.Error(string.Format("{0} failed for message {1}", method.Name, message), inner);
            }

            if (!dispatcher.MethodPerformsReceiveNextManually(message.Command))
            {
                proxy.TransportChannel.ReceiveNextMessage();
            }
        }

        private static object[] GetArguments(MethodInfo method, IMessage message)
        {
            ParameterInfo[] parameters = method.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object value;
                message.Parameters.TryGetValue(i.ToString(), out value);
                arguments[i] = ConvertArgument(value, parameters[i].ParameterType);
            }
            return arguments;
        }

        /// <summary>
        /// Values keep the type they were sent with; a number sent as another numeric type is
        /// converted to the parameter's type.
        /// </summary>
        private static object ConvertArgument(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                return Convert.ChangeType(value, type);
            }
            return value;
        }

        private static IDictionary<MessageOpcode, MethodInfo> MapMethods()
        {
            var map = new Dictionary<MessageOpcode, MethodInfo>();
            foreach (Type type in new[] { typeof(TIn) }.Concat(typeof(TIn).GetInterfaces()))
            {
                foreach (MethodInfo method in type.GetMethods())
                {
                    var attribute = (TransportOpcodeAttribute)Attribute.GetCustomAttribute(method, typeof(TransportOpcodeAttribute));
                    if (attribute != null)
                    {
                        map[attribute.Opcode] = method;
                    }
                }
            }
            return map;
        }
    }
}
