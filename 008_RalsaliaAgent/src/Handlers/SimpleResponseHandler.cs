using Ralsalia.Common;
using Ralsalia.Net.Handlers;
using System;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Base handler for replies that carry a typed payload; a reply with status only reports
    /// default(T), which is null for reference types.
    /// </summary>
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
