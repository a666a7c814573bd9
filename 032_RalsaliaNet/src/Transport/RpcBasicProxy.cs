/*
 * Turns an opcode and positional arguments into a message and sends it on TransportChannel, which
 * must be set before any send or ToString. Compression follows the useLzCompression setting read
 * at construction, unless a call opts out. When a send-complete callback is given, the channel's
 * token for the message is mapped to it. A later InvokeExternalSendCompleteAction with that token
 * removes the entry and runs the callback once.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Logger;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    public class RpcBasicProxy : IRpcProxy
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RpcBasicProxy));
        #region fields
        protected bool compressMessages;

        private readonly IDictionary<Token, RpcSendEventCallback> tokensToHandlersMap;
        private readonly Random rand;
        #endregion

        #region ctors
        protected RpcBasicProxy()
        {

            // Reads useLzCompression through a fresh config environment; it defaults to false, so
            // messages go uncompressed unless configured.
            SetMessageCompression(new CustomizableConfigProvider());

            // Token-to-callback map, filled by sends that have a completion callback and drained
            // by InvokeExternalSendCompleteAction.
            tokensToHandlersMap = new SyncDictionary<Token, RpcSendEventCallback>();

            rand = new Random();
        }
        #endregion

        #region properties
        public IChannel TransportChannel
        {
            get;
            set;
        }

        public ILinkRateLimiter RateLimiter
        {
            // Returns null while no channel is attached, instead of throwing.
            get { return TransportChannel == null ? null : TransportChannel.RateLimiter; }
        }
        #endregion

        #region public methods
        protected void SetMessageCompression(IConfigEnvironmentProvider provider)
        {
            IConfigEnvironment configEnvironment = new ContextBasedConfigEnvironment();

            configEnvironment.SetProvider(provider);

            compressMessages = configEnvironment.GetConfigBool("useLzCompression", false);
        }

        protected void SendRpcCommand(MessageOpcode command, params object[] parameters)
        {
            SendNamedRpcAsyncCommand(command, null, parameters);
        }

        protected void SendRpcCommandNonCompressed(MessageOpcode command,
            RpcSendEventCallback onSendComplete, params object[] parameters)
        {
            SendNamedRpcAsyncCommandNonCompressed(command, onSendComplete, parameters);
        }

        protected void SendRpcAsyncCommand(MessageOpcode command, RpcSendEventCallback onSendComplete,
            params object[] parameters)
        {
            SendNamedRpcAsyncCommand(command, onSendComplete, parameters);
        }

        /// <summary>
        /// A null token is ignored without logging, while an unknown or already used token logs an
        /// error.
        /// </summary>
        public void InvokeExternalSendCompleteAction(Token token)
        {
            if (token == null)
            {
                return;
            }

            RpcSendEventCallback callback;

            // Lookup and removal happen under one lock, so two calls with the same token cannot
            // both get the callback. The callback itself runs after the lock is released.
            lock (tokensToHandlersMap)
            {
                if (tokensToHandlersMap.TryGetValue(token, out callback))
                {
                    tokensToHandlersMap.Remove(token);
                }
            }

            if (callback != null)
            {
                callback();
            }
            else
            {
                logger.ErrorFormat("tried to invoke action on send completion, no action found for the passed token.");
            }
        }
        #endregion

        #region private methods
        private void SendNamedRpcAsyncCommand(MessageOpcode command, RpcSendEventCallback onSendComplete,
            object[] parameters)
        {
            SendNamedRpcAsyncCommandInternal(command, onSendComplete, parameters, false);
        }

        private void SendNamedRpcAsyncCommandNonCompressed(MessageOpcode command, RpcSendEventCallback onSendComplete,
            object[] parameters)
        {
            SendNamedRpcAsyncCommandInternal(command, onSendComplete, parameters, true);
        }

        private void SendNamedRpcAsyncCommandInternal(MessageOpcode command, RpcSendEventCallback onSendComplete,
            object[] parameters, bool forceDontCompress)
        {
            logger.VerboseFormat("invoking the method {0} with the arguments {1}", command, parameters);

            // Parameters are keyed by position, so arguments (a, b) become {"0": a, "1": b}.
            Dictionary<string, object> paramsMap = new Dictionary<string, object>(parameters.Length);
            for (int i = 0; i < parameters.Length; i++)
            {
                paramsMap.Add(i.ToString(), parameters[i]);
            }

            // Random.Next yields a non-negative int, widened to long; the ids are not checked for
            // uniqueness.
            long msgId = rand.Next();
            // Example: with compressMessages true, SendRpcAsyncCommand gives Compressed, while
            // SendRpcCommandNonCompressed gives None.
            MessageFlags flags = compressMessages && !forceDontCompress ? MessageFlags.Compressed : MessageFlags.None;

            IMessage msg = new Message(msgId, command, flags, paramsMap);

            Token token = null;

            // A token is requested only when there is a callback to register; otherwise Send
            // receives null.
            if (onSendComplete != null)
            {
                token = TransportChannel.GetToken(msg);

                tokensToHandlersMap.Add(token, onSendComplete);
            }

            TransportChannel.Send(msg, token);
        }

        #endregion
        
        #region auxiliary methods
        public override string ToString()
        {
            return TransportChannel.ToString();
        }
        #endregion
    }
}
