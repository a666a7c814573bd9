// Stand-in for the MSHelpServices interfaces and enums (Help 2 COM interop, Windows only) that the
// help utility calls.
using System;
using System.Collections;

namespace MSHelpServices
{
	public enum HxRegNamespacePropId
	{
		HxRegNamespaceName = 0,
		HxRegNamespaceCollection = 1,
		HxRegNamespaceDescription = 2,
	}

	public enum HxRegisterSession_InterfaceType
	{
		HxRegisterSession_IHxRegister = 0,
	}

	/// <summary>The registered namespaces; enumerates IHxRegNamespace.</summary>
	public interface IHxRegNamespaceList : IEnumerable
	{
	}

	public interface IHxRegNamespace
	{
		object GetProperty(HxRegNamespacePropId propid);
	}

	public interface IHxRegisterSession
	{
		void CreateTransaction(string bstrToken);
		void CommitTransaction();
		void RevertTransaction();
		object GetRegistrationObject(HxRegisterSession_InterfaceType interfaceType);
	}

	public interface IHxRegister
	{
		void RegisterNamespace(string bstrNamespace, string bstrCollection, string bstrDescription);
	}
}
