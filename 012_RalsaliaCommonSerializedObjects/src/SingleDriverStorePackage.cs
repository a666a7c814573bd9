using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// One driver package of the driver store utility's instructions.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class SingleDriverStorePackage
	{
		public string InfPath { get; set; }

		public bool IsInbox { get; set; }
	}
}
