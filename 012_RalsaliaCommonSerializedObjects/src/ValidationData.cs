using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// What a device reports about itself to validate the operations it may run.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ValidationData
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DomainStatus DomainStatus { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public PendingUpdatesStatus PendingUpdatesStatus { get; set; }

		[XmlElement("AbandonedUserProfiles", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] AbandonedUserProfiles { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ReadyForMigrationStatus ReadyForMigrationStatus { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DevicePathStatus DevicePathStatus { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public WindowsLicenseStatus WindowsLicense { get; set; }

		[XmlElement("OfficeLicense", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public OfficeLicenseStatus[] OfficeLicense { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ComputerFeatureSet ComputerFeatureSet { get; set; }
	}

	/// <summary>
	/// Whether the machine is in a domain, and whether its trust channel to it holds.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DomainStatus
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool InDomain { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool TrustedChannel { get; set; }
	}

	/// <summary>
	/// Whether Windows updates wait for a reboot.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class PendingUpdatesStatus
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool PendingRegistryRenames { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool PendingXmlExists { get; set; }
	}

	/// <summary>
	/// Whether the system volume holds a boot configuration (BCD).
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ReadyForMigrationStatus
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool BcdReady { get; set; }
	}

	/// <summary>
	/// Driver search directories that are listed but missing.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DevicePathStatus
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool MissingWindowsInfFromDevicePath { get; set; }

		[XmlElement("MissingWindowsDevicePath", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] MissingWindowsDevicePath { get; set; }

		[XmlElement("MissingMirageDevicePath", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string[] MissingMirageDevicePath { get; set; }
	}

	/// <summary>
	/// Firmware and processor features of the machine.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ComputerFeatureSet
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool SupportsX64 { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool SecureBoot { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool IsUefi { get; set; }
	}

	/// <summary>
	/// The Windows license of the machine and whether it is activated.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class WindowsLicenseStatus
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string License { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool Activated { get; set; }
	}

	/// <summary>
	/// One Office license of the machine.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class OfficeLicenseStatus
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Name { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Description { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int Status { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string PartialProductKey { get; set; }

		/// <summary>
		/// Equal when all four values are, so the licenses a layer adds are the ones the earlier
		/// list lacks.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as OfficeLicenseStatus;
			return other != null && other.GetType() == GetType() && other.Name == Name && other.Description == Description &&
				   other.Status == Status && other.PartialProductKey == PartialProductKey;
		}

		public override int GetHashCode()
		{
			return ((Name ?? "").GetHashCode() * 397) ^ Status;
		}
	}
}
