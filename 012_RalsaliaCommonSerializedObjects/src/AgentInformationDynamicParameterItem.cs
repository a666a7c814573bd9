using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// One item of AgentInformation.DynamicParameters.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class AgentInformationDynamicParameterItem
	{
	}
}
