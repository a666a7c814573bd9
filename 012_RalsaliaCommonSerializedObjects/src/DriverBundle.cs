using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// The driver setup files found on a machine.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DriverBundle
	{
		[XmlElement("InfInfo", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public InfInfo[] InfInfo { get; set; }
	}
}
