using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class PolicyIdentifier : IDVersionIdentifier
	{

		public const int InvalidGuid = 0;

		private int guidField;

		private int idField;

		private ImageVersion versionField;

		private ImageVersion factoryVersionField;

		public static PolicyIdentifier Parse(string id)
		{
			string[] parts = id.Split(new char[] { ' ' });
			if (parts.Length == 1)
			{
				return new PolicyIdentifier(int.Parse(id));
			}
			else if (parts.Length == 2)
			{
				int policyId = int.Parse(parts[0].Trim());
				ImageVersion version = ImageVersion.Parse(parts[1].Trim());
				return new PolicyIdentifier(policyId, version);
			}
			else
			{
				throw new FormatException("Incorrect version format, required X or X,Y.Z");
			}
		}
		#region Constructors

		public PolicyIdentifier() : this(0)
		{
		}

		public PolicyIdentifier(int id)
		{
			ID = id;
		}

		public PolicyIdentifier(int id, ImageVersion version)
			: this(id)
		{
			Version = version;
		}

		public PolicyIdentifier(int id, ImageVersion version, ImageVersion factoryVersion)
			: this(0, id, version, factoryVersion)
		{
		}

		public PolicyIdentifier(int guid, int id, ImageVersion version, ImageVersion factoryVersion)
			: this(id)
		{
			Guid = guid;
			Version = version;
			FactoryVersion = factoryVersion;
		}

		#endregion

		public bool Equals(PolicyIdentifier obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return guidField == obj.guidField &&
				   obj.idField == idField &&
				   Equals(obj.versionField, versionField) &&
				   Equals(obj.factoryVersionField, factoryVersionField);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(PolicyIdentifier)) return false;
			return Equals((PolicyIdentifier)obj);
		}
		public override string ToString()
		{
			return Serialize();
		}

		public string Serialize()
		{
			return String.Format("{0} {1}", ID, Version);
		}

		public string AsPath()
		{
			return String.Format("{0}_{1}", ID, Version);
		}

		public override int GetHashCode()
		{
			return idField * 397 ^
				   SafeHashCode(versionField) ^ SafeHashCode(factoryVersionField);
		}

		/// <summary>
		/// Checks if the identifier is null or has the invalid guid.
		/// </summary>
		/// <param name="policyIdentifier">The identifier.</param>
		/// <returns>
		/// 	<c>true</c> if policy is null or has the invalid guid; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsNullOrDefault(PolicyIdentifier policyIdentifier)
		{
			return policyIdentifier == null ||
				policyIdentifier.Guid == InvalidGuid;
		}

		private static int SafeHashCode(ImageVersion version)
		{
			return version == null ? 0 : version.GetHashCode();
		}

		#region Public Properties

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int Guid
		{
			get { return guidField; }
			set { guidField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public int ID
		{
			get { return idField; }
			set { idField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageVersion Version
		{
			get { return versionField; }
			set { versionField = value; }
		}

		/// <remarks/>
		[XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public ImageVersion FactoryVersion
		{
			get { return factoryVersionField; }
			set { factoryVersionField = value; }
		}

		#endregion
	}
}
