using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// The desktop state a device reports (a DesktopState value), and whether it is verifying a
	/// download meanwhile.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ContainerServiceStatusInfo
	{
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int State { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public bool VerifyingDownload { get; set; }

		/// <summary>
		/// Equal when State and VerifyingDownload are, so an instance can key a dictionary.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as ContainerServiceStatusInfo;
			return other != null && other.GetType() == GetType() && other.State == State && other.VerifyingDownload == VerifyingDownload;
		}

		public override int GetHashCode()
		{
			return (State * 397) ^ VerifyingDownload.GetHashCode();
		}
	}
}
