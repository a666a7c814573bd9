using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCode("xsd", "2.0.50727.3038")]
	[Serializable()]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
    [DebuggerStepThrough]
	public class TransactionId
	{
	    /// <remarks/>
	    [XmlAttribute]
	    public long Id { get; set; }

	    public static TransactionId Parse(string id)
	    {
	        return new TransactionId(long.Parse(id));
	    }

	    public TransactionId(long id)
	    {
	        this.Id = id;
	    }

	    public bool Equals(TransactionId obj)
	    {
	        if (ReferenceEquals(null, obj))
	        {
	            return false;
	        }

	        if (ReferenceEquals(this, obj))
	        {
	            return true;
	        }

	        return obj.Id == Id;
	    }

	    public override bool Equals(object obj)
	    {
	        if (ReferenceEquals(null, obj))
	        {
	            return false;
	        }

	        if (ReferenceEquals(this, obj))
	        {
	            return true;
	        }

	        if (obj.GetType() != typeof(TransactionId))
	        {
	            return false;
	        }

	        return Equals((TransactionId)obj);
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
