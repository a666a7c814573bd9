using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// An installed .NET Framework version and service pack. Equal and ordered by both: the version
	/// numerically when it parses as one (4.5.1 &lt; 4.10), else as text; then the service pack.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class DotNetVersion : IComparable<DotNetVersion>
	{
		[XmlAttribute]
		public string Version { get; set; }

		[XmlAttribute]
		public uint ServicePack { get; set; }

		public DotNetVersion()
		{
		}

		public DotNetVersion(string version, uint servicePack)
		{
			Version = version;
			ServicePack = servicePack;
		}

		public int CompareTo(DotNetVersion other)
		{
			if (ReferenceEquals(null, other)) return 1;
			Version mine, theirs;
			int result = System.Version.TryParse(Version, out mine) && System.Version.TryParse(other.Version, out theirs)
				? mine.CompareTo(theirs)
				: string.CompareOrdinal(Version, other.Version);
			return result != 0 ? result : ServicePack.CompareTo(other.ServicePack);
		}

		public override bool Equals(object obj)
		{
			var other = obj as DotNetVersion;
			return other != null && other.GetType() == GetType() && other.Version == Version && other.ServicePack == ServicePack;
		}

		public override int GetHashCode()
		{
			return ((Version ?? "").GetHashCode() * 397) ^ (int)ServicePack;
		}

		public override string ToString()
		{
			return String.Format("{0} SP{1}", Version, ServicePack);
		}
	}
}
