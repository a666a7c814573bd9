using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// A shell library of a user profile (Documents, Music, ...) and the folders it holds.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ShellLibrary
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string DisplayName { get; set; }

		[XmlElement("Folder", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ShellFolder[] Folder { get; set; }
	}
}
