using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCode("xsd", "2.0.50727.1432")]
	[Serializable]
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	public class RoleId
	{
		private int idField;

		/// <remarks/>
		[XmlAttribute]
		public int Id
		{
			get { return idField; }
			set { idField = value; }
		}

		public static RoleId Parse(int id)
		{
			return new RoleId(id);
		}

		#region Constructors

		public RoleId() : this(0)
		{
		}

		public RoleId(int id)
		{
			Id = id;
		}

		#endregion

		public bool Equals(RoleId obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.Id == Id;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(RoleId)) return false;
			return Equals((RoleId)obj);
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
