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
	public class MsHelp2Namespace
	{
		private string nameField;

		private string collectionField;

		private string descriptionField;

		/// <remarks/>
		[XmlAttribute]
		public string Name
		{
			get { return nameField; }
			set { nameField = value; }
		}

		/// <remarks/>
		[XmlAttribute]
		public string Collection
		{
			get { return collectionField; }
			set { collectionField = value; }
		}

		/// <remarks/>
		[XmlAttribute]
		public string Description
		{
			get { return descriptionField; }
			set { descriptionField = value; }
		}

		public bool Equals(MsHelp2Namespace other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.Name, Name) && Equals(other.Description, Description)
			       && Equals(other.Collection, Collection);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof (MsHelp2Namespace)) return false;
			return Equals((MsHelp2Namespace) obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return (Name != null ? Name.GetHashCode() : 0)*124
				       + (Collection != null ? Collection.GetHashCode() : 0)*1455
				       + (Description != null ? Description.GetHashCode() : 0)*413;
			}
		}

		public override string ToString()
		{
			return String.Format("Name: {0}, Collection: {1}, Description: {2}", Name, Collection, Description);
		}
	}
}
