// Stand-in for the MSHelpServices coclasses (Help 2 COM interop, Windows only): each call is made on
// the system's Help 2 COM object by late binding. Where that object does not exist (no Help 2
// runtime, or not Windows) creating it throws, as the real interop does when the class is not
// registered.
using System;
using System.Collections;
using System.Reflection;

namespace MSHelpServices
{
	internal class LateBound
	{
		private readonly object target;

		public LateBound(object target)
		{
			this.target = target;
		}

		public static LateBound Create(string progId)
		{
			return new LateBound(Activator.CreateInstance(Type.GetTypeFromProgID(progId, true)));
		}

		public object Invoke(string name, BindingFlags flags, params object[] args)
		{
			return target.GetType().InvokeMember(name, flags, null, target, args);
		}
	}

	public class HxRegistryWalkerClass
	{
		public IHxRegNamespaceList get_RegisteredNamespaceList(string bstrNamespace)
		{
			object list = LateBound.Create("HxDs.HxRegistryWalker").Invoke("RegisteredNamespaceList", BindingFlags.GetProperty, new object[] { bstrNamespace });
			return new NamespaceList((IEnumerable)list);
		}

		private class NamespaceList : IHxRegNamespaceList
		{
			private readonly IEnumerable items;

			public NamespaceList(IEnumerable items)
			{
				this.items = items;
			}

			public IEnumerator GetEnumerator()
			{
				foreach (object item in items)
				{
					yield return new Namespace(item);
				}
			}
		}

		private class Namespace : IHxRegNamespace
		{
			private readonly LateBound space;

			public Namespace(object target)
			{
				space = new LateBound(target);
			}

			public object GetProperty(HxRegNamespacePropId propid)
			{
				return space.Invoke("GetProperty", BindingFlags.InvokeMethod, (int)propid);
			}
		}
	}

	public class HxRegisterSessionClass : IHxRegisterSession
	{
		private readonly LateBound session = LateBound.Create("HxDs.HxRegisterSession");

		public void CreateTransaction(string bstrToken)
		{
			session.Invoke("CreateTransaction", BindingFlags.InvokeMethod, new object[] { bstrToken });
		}

		public void CommitTransaction()
		{
			session.Invoke("CommitTransaction", BindingFlags.InvokeMethod);
		}

		public void RevertTransaction()
		{
			session.Invoke("RevertTransaction", BindingFlags.InvokeMethod);
		}

		public object GetRegistrationObject(HxRegisterSession_InterfaceType interfaceType)
		{
			return new Register(session.Invoke("GetRegistrationObject", BindingFlags.InvokeMethod, (int)interfaceType));
		}

		private class Register : IHxRegister
		{
			private readonly LateBound register;

			public Register(object target)
			{
				register = new LateBound(target);
			}

			public void RegisterNamespace(string bstrNamespace, string bstrCollection, string bstrDescription)
			{
				register.Invoke("RegisterNamespace", BindingFlags.InvokeMethod, bstrNamespace, bstrCollection, bstrDescription);
			}
		}
	}
}
