/*
 * Two response handlers that only hold a callback. The generic one's status-only OnComplete
 * reports default(T), which is null for reference types; subclasses add overloads that pass a real
 * value.
 */
using Ralsalia.Common;
using Ralsalia.Net.Handlers;
using System;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Handler for replies that carry a status only.
    /// </summary>
    public class SimpleResponseHandler : IResponseHandler
    {
        private readonly Action<ServerError> callback;

        public SimpleResponseHandler(Action<ServerError> callback)
        {
            this.callback = callback;
        }

        public Action<ServerError> Callback { get { return callback; } }

        public virtual void OnComplete(ServerError status)
        {
            Callback(status);
        }
    }

    public class SimpleResponseHandler<T> : IResponseHandler
    {
        private readonly Action<ServerError, T> callback;

        public SimpleResponseHandler(Action<ServerError, T> callback)
        {
            this.callback = callback;
        }

        public Action<ServerError, T> Callback { get { return callback; } }

        public virtual void OnComplete(ServerError status)
        {
            Callback(status, default(T));
        }
    }
}
