using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class PvdInfo
	{
		#region Static Fields
		public static readonly ImageVersion ImageVersionOne = ImageVersion.DefaultVersion;
		public static readonly ImageVersion ImageVersionZero = ImageVersion.ZeroVersion;
		public static readonly ImageIdentifier InvalidImageIdentifier = ImageIdentifier.InvalidImageIdentifier;
		#endregion

		#region Private Fields

		private PvdId pvdIdField;

		private ImageIdentifier pendingBaseImageIdentifierField;

		private ImageIdentifier actualBaseImageIdentifierField;

		private ImageIdentifier[] pendingLayersField;

		private ImageIdentifier[] actualLayersField;

		private DateTime pendingDriversField;

		private DateTime actualDriversField;

		private DateTime enforceTimestampField;

		private ImageVersion machineVersionField;

		private DateTime lastUploadTimeField;

		private PolicyIdentifier policyIdentifierField;

		private long pvdFileCountField;

		private bool pvdFileCountFieldSpecified;

		private long pvdByteCountField;

		private bool pvdByteCountFieldSpecified;

		private long pvdEfsByteCountField;

		private bool pvdEfsByteCountFieldSpecified;

		private long pvdEfsFileCountField;

		private bool pvdEfsFileCountFieldSpecified;

		private bool uploadNowField;

		private string nameField;

		private ArchiveItem[] archivesField;

		private bool referenceField;

		private long actionFlagsField;

		private DomainInfo domainInfosField;

		private string webAccessUrlField;
		#endregion

		/// <summary>
		/// We need parameter-less ctor for initialized admin machineVersion.
		/// </summary>
		public PvdInfo()
		{
			machineVersionField = ImageVersion.DefaultVersion;
		}

		public override string ToString()
		{
			return string.Format(
				"[id={0}," +
				"policy={1}," +
				"factory-version={2}," +
				"pendingBI={3}," +
				"actualBI={4}," +
				"pendingLayers=[{5}]," +
				"actualLayers=[{6}]," +
				"enforce={7}," +
				"machine={8}," +
				"actionFlags={9}," +
				"domainInfo={10}," +
				"pendingDrivers={11}," +
				"actualDrivers{12}]",
				PvdId,
				SafePolicyIdentifier(PolicyIdentifier), // safe string representation
				SafeFactoryVersion(PolicyIdentifier),
				SafeImageIdentifier(PendingBaseImageIdentifier),
				SafeImageIdentifier(ActualBaseImageIdentifier),
				SafeImageIdentifiers(PendingLayers),
				SafeImageIdentifiers(ActualLayers),
				EnforceTimestamp, // safe string directly
				MachineVersion, // ImageVersion class overrides ToString()
				ActionFlags,
				SafeDomainInfo(DomainInfos), // safe string representation
				PendingDrivers,
				ActualDrivers);
		}

		private static string SafeDomainInfo(DomainInfo domainInfo)
		{
			if (domainInfo == null)
			{
				return string.Empty;
			}
			return string.Format("machine name:{0}, domain name:{1}, domain member:{2}, ou:{3}, user:{4}, useOfflineDomainJoin:{5}",
				domainInfo.MachineName,
				domainInfo.DomainName,
				domainInfo.DomainMember,
				domainInfo.OU,
				domainInfo.User,
				domainInfo.IsInOfflineDomainJoinMode);
		}

		private static string SafePolicyIdentifier(PolicyIdentifier policy)
		{
			if (policy == null)
			{
				return string.Empty;
			}
			return string.Format("{0}.{1}", policy.ID, policy.Version);
		}

		private static string SafeImageIdentifiers(System.Collections.Generic.IEnumerable<ImageIdentifier> images)
		{
			if (images == null)
			{
				return string.Empty;
			}

			System.Collections.Generic.List<string> imageStrings = new System.Collections.Generic.List<string>();
			foreach (ImageIdentifier image in images)
			{
				imageStrings.Add(SafeImageIdentifier(image));
			}

			return string.Join(", ", imageStrings.ToArray());
		}

		private static string SafeImageIdentifier(ImageIdentifier image)
		{
			if (image == null)
			{
				return string.Empty;
			}

			return string.Format("{0}.{1} ({2})", image.ID, image.Version, image.Guid);
		}

		private static string SafeFactoryVersion(PolicyIdentifier policy)
		{
			if (policy == null || policy.FactoryVersion == null)
			{
				return string.Empty;
			}

			return policy.FactoryVersion.ToString();
		}

		private bool Equals(PvdInfo obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;

			return Equals(obj.PvdId, PvdId) &&
				   Equals(obj.PendingBaseImageIdentifier, PendingBaseImageIdentifier) &&
				   Equals(obj.ActualBaseImageIdentifier, ActualBaseImageIdentifier) &&
				   Equals(obj.MachineVersion, MachineVersion) &&
				   Equals(obj.PolicyIdentifier, PolicyIdentifier) &&
				   Equals(obj.ActionFlags, ActionFlags) &&
				   ArchivesEqual(obj.Archives, Archives) &&
				   LayersEqual(obj.PendingLayers, PendingLayers) &&
				   LayersEqual(obj.ActualLayers, ActualLayers) &&
				   Equals(obj.EnforceTimestamp, EnforceTimestamp) &&
				   Equals(obj.PendingDrivers, PendingDrivers) &&
				   Equals(obj.ActualDrivers, ActualDrivers);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(PvdInfo)) return false;
			return Equals((PvdInfo)obj);
		}

		private static bool LayersEqual(ImageIdentifier[] left, ImageIdentifier[] right)
		{
			if (left == null && right == null)
			{
				return true;
			}

			if ((left == null) || (right == null) || (left.Length != right.Length))
			{
				return false;
			}

			for (int i = 0; i < left.Length; i++)
			{
				if (!Equals(left[i], right[i]))
				{
					return false;
				}
			}
			return true;
		}

		private static bool ArchivesEqual(ArchiveItem[] array1, ArchiveItem[] array2)
		{
			if (array1 == null && array2 == null)
			{
				return true;
			}

			if ((array1 == null) || (array2 == null) || (array1.Length != array2.Length))
			{
				return false;
			}

			for (int i = 0; i < array1.Length; i++)
			{
				if ((array1[i].creationTime != array2[i].creationTime)
					|| (array1[i].imageVersion != array2[i].imageVersion))
				{
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			int result = PvdId.GetHashCode();
			result = (PendingBaseImageIdentifier != null) ? (result * 397) ^ PendingBaseImageIdentifier.GetHashCode() : result;
			result = (ActualBaseImageIdentifier != null) ? (result * 397) ^ ActualBaseImageIdentifier.GetHashCode() : result;
			result = (MachineVersion != null) ? (result * 397) ^ MachineVersion.GetHashCode() : result;
			result = (PolicyIdentifier != null) ? (result * 397) ^ PolicyIdentifier.GetHashCode() : result;
			return result;
		}

		public PvdInfo Clone()
		{
			PvdInfo result = new PvdInfo();
			CopyInto(result);
			return result;
		}

		public void CopyInto(PvdInfo other)
		{
			other.pvdIdField = this.pvdIdField;
			other.pendingBaseImageIdentifierField = this.pendingBaseImageIdentifierField;
			other.pendingLayersField = this.pendingLayersField;
			other.actualBaseImageIdentifierField = this.actualBaseImageIdentifierField;
			other.actualLayersField = this.actualLayersField;
			other.enforceTimestampField = this.enforceTimestampField;
			other.EnforceTimestamp = this.enforceTimestampField;
			other.machineVersionField = this.machineVersionField;
			other.lastUploadTimeField = this.lastUploadTimeField;
			other.policyIdentifierField = this.policyIdentifierField;
			other.pvdFileCountField = this.pvdFileCountField;
			other.pvdFileCountFieldSpecified = this.pvdFileCountFieldSpecified;
			other.pvdByteCountField = this.pvdByteCountField;
			other.pvdEfsByteCountField = this.pvdEfsByteCountField;
			other.pvdEfsByteCountFieldSpecified = this.pvdEfsByteCountFieldSpecified;
			other.pvdEfsFileCountField = this.pvdEfsFileCountField;
			other.pvdEfsFileCountFieldSpecified = this.pvdEfsFileCountFieldSpecified;
			other.pvdByteCountFieldSpecified = this.pvdByteCountFieldSpecified;
			other.uploadNowField = this.uploadNowField;
			other.nameField = this.nameField;
			other.actionFlagsField = this.actionFlagsField;
			other.referenceField = this.referenceField;
			other.domainInfosField = this.domainInfosField;
			other.webAccessUrlField = this.webAccessUrlField;
			other.pendingDriversField = this.pendingDriversField;
			other.actualDriversField = this.actualDriversField;
			if (this.Archives != null)
			{
				other.Archives = new ArchiveItem[this.Archives.Length];
				this.Archives.CopyTo(other.Archives, 0);
			}
			else
			{
				other.Archives = null;
			}
		}

		public static PvdInfo NullCvdInfo
		{
			get
			{
				return new PvdInfo
				{
					MachineVersion = ImageVersionZero,
					PendingBaseImageIdentifier = InvalidImageIdentifier,
					PendingLayers = null,
					ActualBaseImageIdentifier = InvalidImageIdentifier,
					ActualLayers = null,
					LastUploadTime = default(DateTime),
					PolicyIdentifier = new PolicyIdentifier(-1),
					Name = "",
					PvdId = new PvdId(-1),
					Archives = null,
					WebAccessUrl = null
				};
			}
		}

		#region Public Properties

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public PvdId PvdId
		{
			get { return pvdIdField; }
			set { pvdIdField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageIdentifier PendingBaseImageIdentifier
		{
			get { return pendingBaseImageIdentifierField; }
			set { pendingBaseImageIdentifierField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageIdentifier ActualBaseImageIdentifier
		{
			get { return actualBaseImageIdentifierField; }
			set { actualBaseImageIdentifierField = value; }
		}

		/// <remarks/>
		[XmlElement("PendingLayers", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageIdentifier[] PendingLayers
		{
			get { return pendingLayersField; }
			set { pendingLayersField = value; }
		}

		/// <remarks/>
		[XmlElement("ActualLayers", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageIdentifier[] ActualLayers
		{
			get { return actualLayersField; }
			set { actualLayersField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime PendingDrivers
		{
			get { return pendingDriversField; }
			set { pendingDriversField = value; }
		}
		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime ActualDrivers
		{
			get { return actualDriversField; }
			set { actualDriversField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime EnforceTimestamp
		{
			get { return enforceTimestampField; }
			set { enforceTimestampField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageVersion MachineVersion
		{
			get { return machineVersionField; }
			set { machineVersionField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime LastUploadTime
		{
			get { return lastUploadTimeField; }
			set { lastUploadTimeField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public PolicyIdentifier PolicyIdentifier
		{
			get { return policyIdentifierField; }
			set { policyIdentifierField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long PvdFileCount
		{
			get { return pvdFileCountField; }
			set { pvdFileCountField = value; }
		}

		/// <remarks/>
		[XmlIgnore()]
		public bool PvdFileCountSpecified
		{
			get { return pvdFileCountFieldSpecified; }
			set { pvdFileCountFieldSpecified = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long PvdByteCount
		{
			get { return pvdByteCountField; }
			set { pvdByteCountField = value; }
		}

		/// <remarks/>
		[XmlIgnore()]
		public bool PvdByteCountSpecified
		{
			get { return pvdByteCountFieldSpecified; }
			set { pvdByteCountFieldSpecified = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long PvdEfsByteCount
		{
			get { return pvdEfsByteCountField; }
			set { pvdEfsByteCountField = value; }
		}

		/// <remarks/>
		[XmlIgnore()]
		public bool PvdEfsByteCountSpecified
		{
			get { return pvdEfsByteCountFieldSpecified; }
			set { pvdEfsByteCountFieldSpecified = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long PvdEfsFileCount
		{
			get { return pvdEfsFileCountField; }
			set { pvdEfsFileCountField = value; }
		}

		/// <remarks/>
		[XmlIgnore()]
		public bool PvdEfsFileCountSpecified
		{
			get { return pvdEfsFileCountFieldSpecified; }
			set { pvdEfsFileCountFieldSpecified = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool UploadNow
		{
			get { return uploadNowField; }
			set { uploadNowField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Name
		{
			get { return nameField; }
			set { nameField = value; }
		}

		/// <remarks/>
		[XmlArrayItem("Item", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
		[XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ArchiveItem[] Archives
		{
			get { return archivesField; }
			set { archivesField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool Reference
		{
			get { return referenceField; }
			set { referenceField = value; }
		}
		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long ActionFlags
		{
			get { return actionFlagsField; }
			set { actionFlagsField = value; }
		}
		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DomainInfo DomainInfos
		{
			get { return domainInfosField; }
			set { domainInfosField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string WebAccessUrl
		{
			get { return webAccessUrlField; }
			set { webAccessUrlField = value; }
		}
		#endregion
	}
}
