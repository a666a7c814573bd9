using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects {
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[SerializableAttribute]
	[DebuggerStepThroughAttribute]
	[DesignerCategoryAttribute("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	[XmlRootAttribute(Namespace = "", IsNullable = false)]
	public class ContainerInfo : IContainerIdentifier {
		public const string KEY_MACHINE_NAME = "win32_ComputerSystem.Name";
		public const string KEY_HARDWARE_ID = "Win32_ComputerSystemProduct.UUID";
		public const string KEY_CLIENT_GENERATED_CONTAINER_ID = "ClientGeneratedContainerId";
		public const string KEY_RVM_INSTANCE_ID = "RvmInstanceId";
		public const string KEY_RVM_SOURCE_ID = "RvmSourceId";

		public const string KEY_BIOS = "Win32_BIOS.SerialNumber";
		public const string KEY_MAC_ADDRESS = "Win32_NetworkAdapter[0].MACAddress";
		public const string KEY_IDENTIFYING_NUMBER = "Win32_ComputerSystemProduct.IdentifyingNumber";
		public const string KEY_VENDOR = "Win32_ComputerSystemProduct.Vendor";
		public const string KEY_MODEL_NAME = "Win32_ComputerSystemProduct.Name";
		public const string KEY_VERSION = "Win32_ComputerSystemProduct.Version";
		public const string KEY_HAL = "Win32_PNPEntity.Caption";
		public const string KEY_BATTERY = "Win32_Battery.Name";
		public const string KEY_BIOS_MANUFACTURER = "Win32_BIOS.Manufacturer";
		public const string KEY_BIOS_VERSION = "Win32_BIOS.Version";
		public const string KEY_BIOS_CAPTION = "Win32_BIOS.Caption";
		public const string KEY_BIOS_DESC = "Win32_BIOS.Description";
		public const string KEY_BIOS_NAME = "Win32_BIOS.Name";

		public const string OS_NAME = "CIM_OperatingSystem.Name";
		public const string OS_SERVICE_PACK = "CIM_OperatingSystem.CSDVersion";
		public const string OS_SUITE_MASK = "CIM_OperatingSystem.SuiteMask";
		public const string OS_VERSION = "OsVersion";
		public const string OS_LIC_TYPE = "OsLicenseType";
		public const string SIZE_OF_POINTER = "SizeOfPointer";
		public const string OS_WINPE_VERSION = "OsWinPeVersion";
		public const string OS_PRODUCT_TYPE = "Win32_OperatingSystem.ProductType";

		private ContainerId containerIdField;
		private PvdId pvdIdField;
		private bool pvdRefField;
		private long attributesField;
		private long uploadTotalCountField;
		private long uploadTotalDoneField;
		private long uploadTotalByteCountField;
		private long uploadTotalByteDoneField;
		private long downloadTotalCountField;
		private long downloadTotalDoneField;
		private long downloadTotalByteCountField;
		private long downloadTotalByteDoneField;
		private long operationProgressField;
		private bool isExternalField;
		private DateTime connectTimeField;
		private DateTime operationTimeField;
		private DateTime characteristicsUpdateTimeField;
		private DateTime lastDownloadTimeField;
		private bool rejectedField;
		private int pendingStateField;
		private string machineVendorNameField;
		private string machineModelNameField;
		private string usernameField;
		private string machineVersionField;
		private string machineHALField;
		private string productVersionField;
		private ContainerServiceStatusInfo statusField;
		private int stateField;
		private bool verifyingDownloadField;
		private int osVersionField;
		private bool laptopField;
		private bool proxyField;
		private bool proxyPauseField;
		private int serverIDField;
		private string serverField;
		private int maxConnectionsField;
		private int actuallyConnectedField;
		private int waitingClientsField;
		private string identifyingNumberField;
		private string biosManufacturerField;
		private string biosVersionField;
		private string biosCaptionField;
		private string biosDescriptionField;
		private string biosNameField;
		private int branchReflectorCacheSizeField;
		private string branchReflectorCacheDriveField;
		private string osLicenseTypeField;
		private ContainerId branchReflectorIdField;
		private string branchReflectorNameField;
		private long netRateField;
		private long ipAddressV4Field;
		private string machineNameField;

		public ContainerInfo(string guid, string bios, string agn) {
			MachineGUID = guid;
			MachineBIOS = bios;
			MachineUniqueId = agn;
		}

		public ContainerInfo() {
		}
		
		public override string ToString() {
			return String.Format("[id={0},name={1},cvd={2},status=0x{3},state=({4}),upload count=({5}),upload done=({6}),download count=({7}),download done=({8}),guid={9},bios={10},pending={11},mode={12},brname={13}]", ContainerId, MachineName, PvdId, Status == null ? "" : Status.State.ToString("X"), (ContainerState)Attributes, UploadTotalCount, UploadTotalDone, DownloadTotalCount, DownloadTotalDone, MachineGUID, MachineBIOS, (PendingState)PendingState, (ContainerMode)State,BranchReflectorName);
		}
		
		public string GetFullContent() {
			string sFullContent = String.Format("[guid={0},bios={1}]", MachineGUID, MachineBIOS);
			return this.ToString() + sFullContent;
		}

		public bool IsAutoSuspended() {
			return ContainerModeUtils.IsAutoSuspended((ContainerMode)State);
		}

		public override int GetHashCode() {
			if (ContainerId == null) {
				return 0;
			}
			return ContainerId.GetHashCode();
		}


		public bool Equals(ContainerInfo other) {
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.ContainerId, this.ContainerId) 
						 && Equals(other.MachineName, MachineName) 
				     && Equals(other.Username, Username) 
						 && Equals(other.PvdId, this.PvdId) 
						 && Equals(other.Status, Status) 
						 && Equals(other.UploadTotalByteCount, UploadTotalByteCount)
						 && Equals(other.UploadTotalByteDone, UploadTotalByteDone)
						 && Equals(other.DownloadTotalByteCount, DownloadTotalByteCount)
						 && Equals(other.DownloadTotalByteDone, DownloadTotalByteDone)
						 && Equals(other.MachineGUID, MachineGUID)
						 && Equals(other.MachineBIOS, MachineBIOS)
						 && Equals(other.MachineVendorName, MachineVendorName)
						 && Equals(other.MachineModelName, MachineModelName)
						 && Equals(other.PendingState, PendingState);
		}

		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(ContainerInfo)) return false;
			return Equals((ContainerInfo)obj);
		}

		public bool IsSuspended() {
			return ContainerModeUtils.IsSuspended((ContainerMode)State);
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
		public PvdId PvdId {
			get {
				return pvdIdField;
			}
			set {
				pvdIdField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool PvdRef {
			get {
				return pvdRefField;
			}
			set {
				pvdRefField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long Attributes {
			get {
				return attributesField;
			}
			set {
				attributesField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long UploadTotalCount {
			get {
				return uploadTotalCountField;
			}
			set {
				uploadTotalCountField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long UploadTotalDone {
			get {
				return uploadTotalDoneField;
			}
			set {
				uploadTotalDoneField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long UploadTotalByteCount {
			get {
				return uploadTotalByteCountField;
			}
			set {
				uploadTotalByteCountField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long UploadTotalByteDone {
			get {
				return uploadTotalByteDoneField;
			}
			set {
				uploadTotalByteDoneField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long DownloadTotalCount {
			get {
				return downloadTotalCountField;
			}
			set {
				downloadTotalCountField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long DownloadTotalDone {
			get {
				return downloadTotalDoneField;
			}
			set {
				downloadTotalDoneField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long DownloadTotalByteCount {
			get {
				return downloadTotalByteCountField;
			}
			set {
				downloadTotalByteCountField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long DownloadTotalByteDone {
			get {
				return downloadTotalByteDoneField;
			}
			set {
				downloadTotalByteDoneField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long OperationProgress {
			get {
				return operationProgressField;
			}
			set {
				operationProgressField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool IsExternal {
			get {
				return isExternalField;
			}
			set {
				isExternalField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime ConnectTime {
			get {
				return connectTimeField;
			}
			set {
				connectTimeField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime OperationTime {
			get {
				return operationTimeField;
			}
			set {
				operationTimeField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime CharacteristicsUpdateTime {
			get {
				return characteristicsUpdateTimeField;
			}
			set {
				characteristicsUpdateTimeField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public DateTime LastDownloadTime {
			get {
				return lastDownloadTimeField;
			}
			set {
				lastDownloadTimeField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool Rejected {
			get {
				return rejectedField;
			}
			set {
				rejectedField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int PendingState {
			get {
				return pendingStateField;
			}
			set {
				pendingStateField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string MachineVendorName {
			get {
				return machineVendorNameField;
			}
			set {
				machineVendorNameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string MachineModelName {
			get {
				return machineModelNameField;
			}
			set {
				machineModelNameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Username {
			get {
				return usernameField;
			}
			set {
				usernameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string MachineVersion {
			get {
				return machineVersionField;
			}
			set {
				machineVersionField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string MachineHAL {
			get {
				return machineHALField;
			}
			set {
				machineHALField = value;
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
		public ContainerServiceStatusInfo Status {
			get {
				return statusField;
			}
			set {
				statusField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int State {
			get {
				return stateField;
			}
			set {
				stateField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool VerifyingDownload {
			get {
				return verifyingDownloadField;
			}
			set {
				verifyingDownloadField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int OsVersion {
			get {
				return osVersionField;
			}
			set {
				osVersionField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool Laptop {
			get {
				return laptopField;
			}
			set {
				laptopField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool Proxy {
			get {
				return proxyField;
			}
			set {
				proxyField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool ProxyPause {
			get {
				return proxyPauseField;
			}
			set {
				proxyPauseField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int ServerID {
			get {
				return serverIDField;
			}
			set {
				serverIDField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Server {
			get {
				return serverField;
			}
			set {
				serverField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int MaxConnections {
			get {
				return maxConnectionsField;
			}
			set {
				maxConnectionsField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int ActuallyConnected {
			get {
				return actuallyConnectedField;
			}
			set {
				actuallyConnectedField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int WaitingClients {
			get {
				return waitingClientsField;
			}
			set {
				waitingClientsField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdentifyingNumber {
			get {
				return identifyingNumberField;
			}
			set {
				identifyingNumberField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BiosManufacturer {
			get {
				return biosManufacturerField;
			}
			set {
				biosManufacturerField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BiosVersion {
			get {
				return biosVersionField;
			}
			set {
				biosVersionField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BiosCaption {
			get {
				return biosCaptionField;
			}
			set {
				biosCaptionField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BiosDescription {
			get {
				return biosDescriptionField;
			}
			set {
				biosDescriptionField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BiosName {
			get {
				return biosNameField;
			}
			set {
				biosNameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int BranchReflectorCacheSize {
			get {
				return branchReflectorCacheSizeField;
			}
			set {
				branchReflectorCacheSizeField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BranchReflectorCacheDrive {
			get {
				return branchReflectorCacheDriveField;
			}
			set {
				branchReflectorCacheDriveField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string OsLicenseType {
			get {
				return osLicenseTypeField;
			}
			set {
				osLicenseTypeField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ContainerId BranchReflectorId {
			get {
				return branchReflectorIdField;
			}
			set {
				branchReflectorIdField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string BranchReflectorName {
			get {
				return branchReflectorNameField;
			}
			set {
				branchReflectorNameField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long NetRate {
			get {
				return netRateField;
			}
			set {
				netRateField = value;
			}
		}
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public long IpAddressV4 {
			get {
				return ipAddressV4Field;
			}
			set {
				ipAddressV4Field = value;
			}
		}
		[XmlAttribute]
		public string MachineName {
			get {
				return machineNameField;
			}
			set {
				machineNameField = value;
			}
		}
	}
}
