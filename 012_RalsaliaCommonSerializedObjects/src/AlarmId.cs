using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	[SerializableAttribute]
	[DesignerCategory("code")]
	[DebuggerStepThrough]
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[XmlTypeAttribute(AnonymousType=true)]
	[XmlRootAttribute(Namespace="", IsNullable=false)]
	public class AlarmId
	{
		private long idField;

		public static AlarmId Parse(string id)
		{
			return new AlarmId(long.Parse(id));
		}

		public AlarmId() : this(0)
		{
		}

		public AlarmId(long id)
		{
			this.Id = id;
		}

		[XmlAttribute()]
		public long Id
		{
			get { return this.idField; }
			set { this.idField = value; }
		}

		public bool Equals(AlarmId obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.Id == this.Id;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != typeof(AlarmId)) return false;
			return Equals((AlarmId)obj);
		}

		public override int GetHashCode()
		{
			return this.Id.GetHashCode();
		}

		public override string ToString()
		{
			return this.Id.ToString();
		}
	}
}
