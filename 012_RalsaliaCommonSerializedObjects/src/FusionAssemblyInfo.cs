using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// A global assembly cache assembly: its display name, its path and its install references. Two
	/// records are equal when all three are, paths compared without case, so a changed reference
	/// list counts as another record.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class FusionAssemblyInfo
	{
		public string DisplayName { get; set; }

		public string Path { get; set; }

		public FusionInstallReference[] References { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as FusionAssemblyInfo;
			return other != null
			       && string.Equals(DisplayName, other.DisplayName, StringComparison.OrdinalIgnoreCase)
			       && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
			       && (References ?? new FusionInstallReference[0]).SequenceEqual(other.References ?? new FusionInstallReference[0]);
		}

		public override int GetHashCode()
		{
			return (DisplayName ?? "").ToLowerInvariant().GetHashCode() ^ (Path ?? "").ToLowerInvariant().GetHashCode();
		}
	}
}
