using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// The content of a desktop policy: which areas of a device are protected, kept per user or left
	/// out, which volumes, the base image rules and the upload settings.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DesktopPolicy
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DesktopPolicyConfiguration Configuration { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DesktopPolicyVolumes Volumes { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea UserArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea UnprotectedArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea DoNotRestoreArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea ExtraDedupArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea InfrequentArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea StreamingPriorityArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea RestoreUserDataArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageArea AlwaysOverrideArea { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public BiRules BiRules { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ShutdownRules ShutdownRules { get; set; }
	}

	/// <summary>
	/// Upload intervals and other settings of a desktop policy, the assembly and class the desktop
	/// injects, and the policy's free-form name and value pairs.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DesktopPolicyConfiguration
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long UploadChangesIntervalMs { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long FullUploadChangesIntervalSeconds { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool TreatUserAreaAsMachine { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool ProtectEfsFiles { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string InjectAssemblyName { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] InjectClassName { get; set; }

		[XmlElement("Config", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ConfigurationType[] Config { get; set; }
	}

	/// <summary>
	/// The volumes a desktop policy protects.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DesktopPolicyVolumes
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool IncludeSystemVolume { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool ProtectAllFixedVolumes { get; set; }

		[XmlElement("ExtraVolume", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] ExtraVolume { get; set; }
	}

	/// <summary>
	/// The registry keys and values a device copies into its offline hives at shutdown.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ShutdownRules
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ShutdownHive SystemHive { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ShutdownHive SoftwareHive { get; set; }
	}

	/// <summary>
	/// Registry keys (paths) and values of one hive that are copied at shutdown.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ShutdownHive
	{
		[XmlElement("InjectedKeys", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] InjectedKeys { get; set; }

		[XmlElement("InjectedValues", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ShutdownHiveInjectedValue[] InjectedValues { get; set; }
	}

	/// <summary>
	/// One registry value copied at shutdown: the key path and the value name.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ShutdownHiveInjectedValue
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string KeyPath { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string ValueName { get; set; }
	}
}
