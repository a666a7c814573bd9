/*
 * Binds a local user name and SID to a web access user name, written as three XML attributes.
 * Equality and hashing cover all three strings compared ordinally and case-sensitively, with null
 * equal only to null, and ToString prints all three.
 */
#pragma warning disable 1591

namespace Ralsalia.Common.SerializedObjects {
    /// <remarks/>
	[global::System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[global::System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	[global::System.SerializableAttribute()]
	[global::System.Diagnostics.DebuggerStepThroughAttribute()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[global::System.ComponentModel.DesignerCategoryAttribute("code")]
    public class CvdUserBinding 
    {
		private string localUserField;
		
		private string localUserSidField;
		
		private string webAccessUserField;

		/// <summary>
		/// Returns whether the other object is equal to this one
		/// </summary>
		/// <param name="obj">obj to compare</param>
		/// <returns>If the other object is equal to this one</returns>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Requiring the exact type means a subclass instance never equals a CvdUserBinding,
			// whatever its field values.
			if (obj.GetType() != typeof(CvdUserBinding)) return false;
			return Equals((CvdUserBinding)obj);
		}

		/// <summary>
		/// Private, so outside callers reach it only through the object overload, which has already
		/// filtered out null and other types.
		/// </summary>
		private bool Equals(CvdUserBinding other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// object.Equals on strings treats two nulls as equal and otherwise uses ordinal string
			// equality, so "User" and "user" differ.
			return Equals(other.localUserField, localUserField) && Equals(other.localUserSidField, localUserSidField) && Equals(other.webAccessUserField, webAccessUserField);
		}

		public override int GetHashCode()
		{
			// Folding each field in with a 397 multiplier makes the hash depend on which field
			// holds which value, so swapping the local user and web user usually changes it; a
			// null field adds 0 before the next multiply.
			int result = (localUserField != null ? localUserField.GetHashCode() : 0);
			result = (result * 397) ^ (localUserSidField != null ? localUserSidField.GetHashCode() : 0);
			result = (result * 397) ^ (webAccessUserField != null ? webAccessUserField.GetHashCode() : 0);
			return result;
		}

		public override string ToString()
		{
			return string.Format("[LocalUserField: {0}, LocalUserSidField: {1}, WebAccessUserField: {2}]", localUserField, localUserSidField, webAccessUserField);
		}

		[global::System.Xml.Serialization.XmlAttributeAttribute()]
		public string LocalUser {
			get {
				return this.localUserField;
			}
			set {
				this.localUserField = value;
			}
		}
		
		/// <remarks/>
		[global::System.Xml.Serialization.XmlAttributeAttribute()]
		public string LocalUserSid {
			get {
				return this.localUserSidField;
			}
			set {
				this.localUserSidField = value;
			}
		}
		
		/// <remarks/>
		[global::System.Xml.Serialization.XmlAttributeAttribute()]
		public string WebAccessUser {
			get {
				return this.webAccessUserField;
			}
			set {
				this.webAccessUserField = value;
			}
		}
	}
}
