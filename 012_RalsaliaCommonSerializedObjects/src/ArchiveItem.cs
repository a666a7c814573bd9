using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// One archived version of a CVD and when it was created.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ArchiveItem
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime creationTime { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageVersion imageVersion { get; set; }
	}
}
