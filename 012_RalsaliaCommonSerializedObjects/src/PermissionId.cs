using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Diagnostics;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCode("xsd", "2.0.50727.1432")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class PermissionId
	{
		private int idField;

		private string valueField;

		/// <remarks/>
		[XmlAttribute]
		public int Id
		{
			get { return idField; }
			set { idField = value; }
		}

		/// <remarks/>
		[XmlText]
		public string Value
		{
			get { return valueField; }
			set { valueField = value; }
		}

		public static PermissionId Parse(string id)
		{
			return new PermissionId(int.Parse(id));
		}

		public static PermissionId Parse(int id)
		{
			return new PermissionId(id);
		}

		#region Constructors

		public PermissionId() : this(0)
		{
		}

		public PermissionId(int id)
		{
			Id = id;
		}

		#endregion

		public bool Equals(PermissionId obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.Id == Id;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(PermissionId)) return false;
			return Equals((PermissionId)obj);
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
		public override string ToString()
		{
			return Id.ToString();
		}
	}
}
