using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// One install reference of a global assembly cache assembly: the reference scheme (a GUID without
	/// braces), its identifier and its non-canonical data.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class FusionInstallReference
	{
		public string GuidScheme { get; set; }

		public string Identifier { get; set; }

		public string NonCannonicalData { get; set; }

		public override string ToString()
		{
			return String.Format("{{Scheme: {0}, Id: {1}, Data: {2}}}", GuidScheme, Identifier, NonCannonicalData);
		}

		public override bool Equals(object obj)
		{
			var other = obj as FusionInstallReference;
			return other != null
			       && string.Equals(GuidScheme, other.GuidScheme, StringComparison.OrdinalIgnoreCase)
			       && string.Equals(Identifier, other.Identifier)
			       && string.Equals(NonCannonicalData, other.NonCannonicalData);
		}

		public override int GetHashCode()
		{
			return ToString().ToLowerInvariant().GetHashCode();
		}
	}
}
