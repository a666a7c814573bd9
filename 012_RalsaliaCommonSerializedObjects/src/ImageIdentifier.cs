using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// Identifies one version of a base image or layer: its ID, its Version and the Guid of its
	/// database row. Identity is ID and Version; the Guid takes no part in Equals or GetHashCode.
	/// The text form is "ID Major.Minor Guid", e.g. "7 2.1 15"; ToStringNoGuid leaves the Guid out.
	/// </summary>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class ImageIdentifier : IDVersionIdentifier
	{
		public const int InvalidGuid = 0;

		/// <summary>
		/// Stands for "no image": ID 0, version 0.0, Guid 0.
		/// </summary>
		public static readonly ImageIdentifier InvalidImageIdentifier = new ImageIdentifier(0, ImageVersion.ZeroVersion);

		/// <summary>
		/// Parses what ToString or ToStringNoGuid writes. The parts may also be separated by
		/// commas, as in the layer lists "ID,Major.Minor" that the tools read.
		/// </summary>
		public static ImageIdentifier Parse(string id)
		{
			string[] parts = id.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 2 && parts.Length != 3)
			{
				throw new FormatException("Incorrect image identifier format, required X Y.Z or X Y.Z G: " + id);
			}
			int guid = parts.Length == 3 ? int.Parse(parts[2]) : InvalidGuid;
			return new ImageIdentifier(guid, int.Parse(parts[0]), ImageVersion.Parse(parts[1]));
		}

		/// <summary>
		/// True when the identifier is null or carries the invalid Guid.
		/// </summary>
		public static bool IsInvalidOrNull(ImageIdentifier imageIdentifier)
		{
			return imageIdentifier == null || imageIdentifier.Guid == InvalidGuid;
		}

		/// <summary>
		/// The text forms of the identifiers joined by semicolons; null gives an empty string.
		/// </summary>
		public static string ToString(IEnumerable<ImageIdentifier> imageIdentifiers)
		{
			return imageIdentifiers == null ? string.Empty : string.Join(";", imageIdentifiers.Select(x => x == null ? string.Empty : x.ToString()).ToArray());
		}

		#region Constructors

		public ImageIdentifier()
		{
		}

		public ImageIdentifier(int id, ImageVersion version)
			: this(InvalidGuid, id, version)
		{
		}

		public ImageIdentifier(int guid, int id, ImageVersion version)
		{
			Guid = guid;
			ID = id;
			Version = version;
		}

		#endregion

		public bool Equals(ImageIdentifier obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.ID == ID && Equals(obj.Version, Version);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(ImageIdentifier)) return false;
			return Equals((ImageIdentifier)obj);
		}

		/// <summary>
		/// (ID * 397) ^ Version's hash. The management database matches rows on the same formula.
		/// </summary>
		public override int GetHashCode()
		{
			return ID * 397 ^ (Version == null ? 0 : Version.GetHashCode());
		}

		public override string ToString()
		{
			return String.Format("{0} {1} {2}", ID, Version, Guid);
		}

		public string ToStringNoGuid()
		{
			return String.Format("{0} {1}", ID, Version);
		}

		public string AsPath()
		{
			return String.Format("{0}_{1}", ID, Version);
		}

		public static bool operator ==(ImageIdentifier left, ImageIdentifier right)
		{
			return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
		}

		public static bool operator !=(ImageIdentifier left, ImageIdentifier right)
		{
			return !(left == right);
		}

		#region Public Properties

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int Guid { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int ID { get; set; }

		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageVersion Version { get; set; }

		#endregion
	}
}
