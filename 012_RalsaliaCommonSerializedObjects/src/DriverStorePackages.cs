using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// The driver store utility's instructions: the offline image, the driver store library to load,
	/// and the driver packages to install, uninstall, publish and unpublish there.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DriverStorePackages
	{
		[XmlAttribute]
		public string OfflineImageAreaVolumePath { get; set; }

		[XmlAttribute]
		public string DriverStoreDllPath { get; set; }

		[XmlAttribute]
		public bool IsFutureSystem64 { get; set; }

		[XmlArrayItem(IsNullable = false)]
		public SingleDriverStorePackage[] InstallPackages { get; set; }

		[XmlArrayItem(IsNullable = false)]
		public SingleDriverStorePackage[] UninstallPackages { get; set; }

		[XmlArrayItem(IsNullable = false)]
		public SingleDriverStorePackage[] PublishPackages { get; set; }

		[XmlArrayItem(IsNullable = false)]
		public SingleDriverStorePackage[] UnpublishPackages { get; set; }
	}
}
