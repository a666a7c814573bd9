using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// A registry key path of a base image rule; IsRegex makes Value a regular expression.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class RegistryKeyPath
	{
		[XmlText]
		public string Value { get; set; }

		[XmlAttribute]
		public bool IsRegex { get; set; }

		[XmlAttribute]
		public bool NoAutoSysWowPrefix { get; set; }
	}
}
