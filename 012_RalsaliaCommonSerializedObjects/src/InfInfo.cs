using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// What a driver setup (.inf) file declares: its class, date, version, provider, platforms,
	/// hardware ids and catalogs.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class InfInfo
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string InfName { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string ClassGUID { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string ClassName { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool BootCritical { get; set; }

		[XmlIgnore]
		public bool BootCriticalSpecified { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime Date { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string DateString { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Version { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Provider { get; set; }

		[XmlElement("Platforms", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] Platforms { get; set; }

		[XmlElement("PnpIds", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] PnpIds { get; set; }

		[XmlElement("Catalogs", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] Catalogs { get; set; }

		/// <summary>
		/// Two parses of the same driver setup file are equal, so the drivers a layer adds are
		/// the ones whose InfInfo the earlier bundle lacks.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as InfInfo;
			return other != null && other.GetType() == GetType() &&
				   other.InfName == InfName && other.ClassGUID == ClassGUID && other.ClassName == ClassName &&
				   other.DateString == DateString && other.Version == Version && other.Provider == Provider;
		}

		public override int GetHashCode()
		{
			return ((InfName ?? "").GetHashCode() * 397) ^ (Version ?? "").GetHashCode();
		}
	}
}
