using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Ralsalia.Desktop.Common.Tests
{
    /// <summary>
    /// A layer of the given interface whose calls answer as each test sets them, under the call's
    /// name, with the call's arguments (out ones set in place).
    /// </summary>
    internal class CallLayer : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> calls;

        public CallLayer(Type type, Dictionary<string, Func<object[], object>> calls) : base(type) { this.calls = calls; }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            object[] args = call.Args;
            object result = calls[call.MethodName](args);
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
