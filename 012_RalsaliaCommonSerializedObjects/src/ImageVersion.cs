using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// Major.Minor version of an image (base image, layer, policy or machine). Compares and orders
	/// by value: Major first, then Minor. The text form is "Major.Minor", e.g. "2.1".
	/// </summary>
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ImageVersion : IComparable<ImageVersion>
	{
		/// <summary>
		/// 1.0, the machine version of a CVD that has not finished its first upload.
		/// </summary>
		public static readonly ImageVersion DefaultVersion = new ImageVersion(1, 0);

		public static readonly ImageVersion ZeroVersion = new ImageVersion(0, 0);

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int Major { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int Minor { get; set; }

		public ImageVersion()
		{
		}

		public ImageVersion(int major, int minor)
		{
			Major = major;
			Minor = minor;
		}

		/// <summary>
		/// Parses "Major.Minor". Throws FormatException for any other form.
		/// </summary>
		public static ImageVersion Parse(string version)
		{
			string[] parts = version.Trim().Split('.');
			if (parts.Length != 2)
			{
				throw new FormatException("Incorrect version format, required X.Y: " + version);
			}
			return new ImageVersion(int.Parse(parts[0]), int.Parse(parts[1]));
		}

		public int CompareTo(ImageVersion other)
		{
			if (ReferenceEquals(null, other)) return 1;
			return Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);
		}

		public bool Equals(ImageVersion obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			return obj.Major == Major && obj.Minor == Minor;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (obj.GetType() != typeof(ImageVersion)) return false;
			return Equals((ImageVersion)obj);
		}

		/// <summary>
		/// (Minor * 397) ^ Major. ImageIdentifier's hash and the management database's hashValue
		/// projection are built on this formula.
		/// </summary>
		public override int GetHashCode()
		{
			return (Minor * 397) ^ Major;
		}

		public override string ToString()
		{
			return String.Format("{0}.{1}", Major, Minor);
		}

		public static bool operator ==(ImageVersion left, ImageVersion right)
		{
			return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
		}

		public static bool operator !=(ImageVersion left, ImageVersion right)
		{
			return !(left == right);
		}

		public static bool operator <(ImageVersion left, ImageVersion right)
		{
			return Compare(left, right) < 0;
		}

		public static bool operator >(ImageVersion left, ImageVersion right)
		{
			return Compare(left, right) > 0;
		}

		public static bool operator <=(ImageVersion left, ImageVersion right)
		{
			return Compare(left, right) <= 0;
		}

		public static bool operator >=(ImageVersion left, ImageVersion right)
		{
			return Compare(left, right) >= 0;
		}

		/// <summary>
		/// Null orders before every version.
		/// </summary>
		private static int Compare(ImageVersion left, ImageVersion right)
		{
			return ReferenceEquals(left, null) ? (ReferenceEquals(right, null) ? 0 : -1) : left.CompareTo(right);
		}
	}
}
