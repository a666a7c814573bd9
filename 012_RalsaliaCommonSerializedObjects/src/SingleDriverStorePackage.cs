using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// One driver package of the driver store utility's instructions.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class SingleDriverStorePackage
	{
		[XmlAttribute]
		public string InfPath { get; set; }

		[XmlAttribute]
		public bool IsInbox { get; set; }
	}
}
