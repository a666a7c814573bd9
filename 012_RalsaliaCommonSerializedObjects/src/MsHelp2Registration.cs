using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// The Help 2 namespaces registered on a machine, as the help utility exports and registers them.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class MsHelp2Registration
	{
		[XmlElement("Namespace", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public MsHelp2Namespace[] Namespace { get; set; }
	}
}
