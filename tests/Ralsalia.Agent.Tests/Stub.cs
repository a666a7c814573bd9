using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Ralsalia.Agent.Tests
{
    /// <summary>
    /// Stands for an interface the code under test only calls into: every call is recorded and
    /// answers the default of its return type, or what a test set with Answer.
    /// </summary>
    internal sealed class Stub<T> : RealProxy where T : class
    {
        private readonly List<IMethodCallMessage> calls = new List<IMethodCallMessage>();
        private readonly Dictionary<string, Func<object[], object>> answers = new Dictionary<string, Func<object[], object>>();

        public Stub()
            : base(typeof(T))
        {
        }

        public T Object
        {
            get { return (T)GetTransparentProxy(); }
        }

        public Stub<T> Answer(string method, Func<object[], object> answer)
        {
            answers[method] = answer;
            return this;
        }

        public List<object[]> CallsTo(string method)
        {
            lock (calls)
            {
                return calls.FindAll(c => c.MethodName == method).ConvertAll(c => c.Args);
            }
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            lock (calls)
            {
                calls.Add(call);
            }
            Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
            Func<object[], object> answer;
            object value = answers.TryGetValue(call.MethodName, out answer)
                ? answer(call.Args)
                : returnType != typeof(void) && returnType.IsValueType ? Activator.CreateInstance(returnType) : null;
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }
}
