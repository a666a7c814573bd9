using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects {
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[SerializableAttribute]
	[DebuggerStepThroughAttribute]
	[DesignerCategoryAttribute("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	[XmlRootAttribute(Namespace = "", IsNullable = false)]
	public class ContainerCharacteristics {
		private SingleCharacteristic[] singleCharacteristicField;
		private string machineNameField;
		private ContainerId containerIdField;
		private string productVersionField;
		private MachineInventory machineInventoryField;
		private SecurityProducts securityProductsField;
		private string userNameField;
		private string activeDirectoryGroupsField;
		private string computerActiveDirectoryGroupsField;
		private UserProfile[] userProfilesField;
		private string timeZoneIdField;
		private ValidationData validationDataField;

		public static string ExtractCharacteristics(ContainerCharacteristics characteristics, string key) {
			if (characteristics.SingleCharacteristic == null) {
				return null;
			}
			List<SingleCharacteristic> list = new List<SingleCharacteristic>(characteristics.SingleCharacteristic);
			SingleCharacteristic singleCharacteristic = list.Find(delegate(SingleCharacteristic sc) {
				return BasicStringUtils.Equals(sc.Name, key);
			});
			if (singleCharacteristic == null) {
				return null;
			}
			return singleCharacteristic.Value;
		}

		public static SingleCharacteristic GetCharacteristics(ContainerCharacteristics characteristics, string key) {
			if (characteristics.SingleCharacteristic == null) {
				return null;
			}
			List<SingleCharacteristic> list = new List<SingleCharacteristic>(characteristics.SingleCharacteristic);
			SingleCharacteristic singleCharacteristic = list.Find(delegate(SingleCharacteristic sc) {
				return BasicStringUtils.Equals(sc.Name, key);
			});
			return singleCharacteristic;
		}
		public override string ToString() {
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("SingleCharacteristics:").Append(Environment.NewLine);
			if (SingleCharacteristic != null) {
				foreach (SingleCharacteristic oSingleCharacteristic in SingleCharacteristic) {
					sb.Append(oSingleCharacteristic).Append(Environment.NewLine);
				}
			}
			sb.AppendFormat("MachineName: '{0}'", MachineName).Append(Environment.NewLine);
			sb.AppendFormat("ContainerId: '{0}'", ContainerId).Append(Environment.NewLine);
			sb.AppendFormat("ProductVersion: '{0}'", ProductVersion).Append(Environment.NewLine);
			sb.AppendFormat("MachineInventory: '{0}'", MachineInventory).Append(Environment.NewLine);
			sb.AppendFormat("UserName: '{0}'", UserName).Append(Environment.NewLine);
			sb.AppendFormat("ActiveDirectoryGroups: '{0}'", ActiveDirectoryGroups).Append(Environment.NewLine);
			sb.AppendFormat("ComputerActiveDirectoryGroups: '{0}'", ComputerActiveDirectoryGroups).Append(Environment.NewLine);
			sb.AppendFormat("TimeZoneId: '{0}'", TimeZoneId).Append(Environment.NewLine);

			return sb.ToString();
		}

		[XmlElement("SingleCharacteristic", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public SingleCharacteristic[] SingleCharacteristic {
			get {
				return singleCharacteristicField;
			}
			set {
				singleCharacteristicField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string MachineName {
			get {
				return machineNameField;
			}
			set {
				machineNameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ContainerId ContainerId {
			get {
				return containerIdField;
			}
			set {
				containerIdField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string ProductVersion {
			get {
				return productVersionField;
			}
			set {
				productVersionField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public MachineInventory MachineInventory {
			get {
				return machineInventoryField;
			}
			set {
				machineInventoryField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public SecurityProducts SecurityProducts {
			get {
				return securityProductsField;
			}
			set {
				securityProductsField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string UserName {
			get {
				return userNameField;
			}
			set {
				userNameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string ActiveDirectoryGroups {
			get {
				return activeDirectoryGroupsField;
			}
			set {
				activeDirectoryGroupsField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string ComputerActiveDirectoryGroups {
			get {
				return computerActiveDirectoryGroupsField;
			}
			set {
				computerActiveDirectoryGroupsField = value;
			}
		}
		[XmlElement("UserProfiles", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public UserProfile[] UserProfiles {
			get {
				return userProfilesField;
			}
			set {
				userProfilesField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string TimeZoneId {
			get {
				return timeZoneIdField;
			}
			set {
				timeZoneIdField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ValidationData ValidationData {
			get {
				return validationDataField;
			}
			set {
				validationDataField = value;
			}
		}
	}
}
