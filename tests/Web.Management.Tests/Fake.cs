using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Web.Management.Tests
{
    /// <summary>
    /// A stand-in for a proxy interface: each call is recorded, and answered by the function
    /// given for its method name (default value otherwise).
    /// </summary>
    public class Fake<T> : RealProxy where T : class
    {
        public readonly List<Tuple<string, object[]>> Calls = new List<Tuple<string, object[]>>();
        public readonly Dictionary<string, Func<object[], object>> Answers = new Dictionary<string, Func<object[], object>>();

        public Fake() : base(typeof(T)) { }

        public T Object
        {
            get { return (T)GetTransparentProxy(); }
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Calls.Add(Tuple.Create(call.MethodName, call.Args));
            Func<object[], object> answer;
            var returnType = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
            object result = Answers.TryGetValue(call.MethodName, out answer) ? answer(call.Args)
                : returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
