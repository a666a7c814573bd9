using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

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
		public string OfflineImageAreaVolumePath { get; set; }

		public bool IsFutureSystem64 { get; set; }

		public string DriverStoreDllPath { get; set; }

		public SingleDriverStorePackage[] InstallPackages { get; set; }

		public SingleDriverStorePackage[] UninstallPackages { get; set; }

		public SingleDriverStorePackage[] PublishPackages { get; set; }

		public SingleDriverStorePackage[] UnpublishPackages { get; set; }
	}
}
