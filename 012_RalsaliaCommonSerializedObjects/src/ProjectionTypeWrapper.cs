/*
 * Carries a single int, long, double, string or object value inside a subclass of one abstract
 * base, so the value can travel through XML and data-contract serialization typed as the base. The
 * base names every subclass with both XmlInclude and KnownType so that either serializer can
 * resolve the concrete type from the base. Each subclass keeps one private field, which is filled
 * by its constructor or by the Value property during deserialization and read back through
 * GetValue. ResultTypeAttribute tags each subclass with the type it carries.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [XmlInclude(typeof(StringWrapper))]
    [KnownType(typeof(DoubleWrapper))]    
    [XmlInclude(typeof(IntWrapper))]    
    [XmlInclude(typeof(ObjectWrapper))]
    [KnownType(typeof(ObjectWrapper))]
    [XmlInclude(typeof(LongWrapper))]
    [XmlInclude(typeof(DoubleWrapper))]   
    [DataContract]
    [KnownType(typeof(IntWrapper))]
    [KnownType(typeof(LongWrapper))]
    [KnownType(typeof(StringWrapper))]
    public abstract class ProjectionTypeWrapperBase
    {
        /// <summary>
        /// Reports the declared type of the wrapper, not the runtime type of the stored value. An
        /// ObjectWrapper holding a string still reports typeof(object).
        /// </summary>
        public abstract Type GetValueType();
        /// <summary>
        /// Value-type wrappers box here: IntWrapper(5).GetValue() returns an object holding int 5,
        /// which callers must unbox to int, not to long.
        /// </summary>
        public abstract object GetValue();
    }

    [Serializable]
    [ResultType(typeof(object))]
    [DataContract]
    public class ObjectWrapper : ProjectionTypeWrapperBase
    {
        private object innerValue;
        public ObjectWrapper(object innerValue)
        {
            this.innerValue = innerValue;
        }

        public override Type GetValueType()
        {
            return typeof(object);
        }
        public override object GetValue()
        {
            return innerValue;
        }

        /// <summary>
        /// Value is the only DataMember, so it is the only state written and read by data-contract
        /// serialization, and its setter is how deserialization refills innerValue.
        /// </summary>
        [DataMember]
        public object Value
        {
            get { return innerValue; }
            set { innerValue = value; }
        }
    }
    [Serializable]
    [DataContract]
    [ResultType(typeof(int))]
    public class IntWrapper : ProjectionTypeWrapperBase
    {
        private int innerValue;
        public IntWrapper(int innerValue)
        {
            this.innerValue = innerValue;
        }

        public override Type GetValueType()
        {
            return typeof(int);
        }
        public override object GetValue()
        {
            // Boxes the int on each call, so separate calls return different object instances.
            return innerValue;
        }

        [DataMember]
        public int Value
        {
            get { return innerValue; }
            set { innerValue = value; }
        }
    }

    [Serializable]
    [DataContract]
    [ResultType(typeof(long))]
    public class LongWrapper : ProjectionTypeWrapperBase
    {
        private long innerValue;
        public LongWrapper(long innerValue)
        {
            this.innerValue = innerValue;
        }

        public override Type GetValueType()
        {
            return typeof(long);
        }
        public override object GetValue()
        {
            // Boxes as long; unboxing the result as int would throw InvalidCastException.
            return innerValue;
        }

        [DataMember]
        public long Value
        {
            get { return innerValue; }
            set { innerValue = value; }
        }
    }
    [Serializable]
    [DataContract]
    [ResultType(typeof(double))]
    public class DoubleWrapper : ProjectionTypeWrapperBase
    {
        private double innerValue;
        public DoubleWrapper(double innerValue)
        {
            this.innerValue = innerValue;
        }

        public override Type GetValueType()
        {
            return typeof(double);
        }
        public override object GetValue()
        {
            // Boxes as double, so callers must unbox to double before any conversion.
            return innerValue;
        }

        [DataMember]
        public double Value
        {
            get { return innerValue; }
            set { innerValue = value; }
        }
    }

    [Serializable]
    [DataContract]
    [ResultType(typeof(string))]
    public class StringWrapper : ProjectionTypeWrapperBase
    {
        private string innerValue;
        public StringWrapper(string innerValue)
        {
            this.innerValue = innerValue;
        }

        public override Type GetValueType()
        {
            return typeof(string);
        }
        public override object GetValue()
        {
            // No boxing is needed for a string, and a null string is returned as null.
            return innerValue;
        }

        [DataMember]
        public string Value
        {
            get { return innerValue; }
            set { innerValue = value; }
        }
    }

    /// <summary>
    /// Inherited is false, so a class derived from a tagged wrapper does not pick up the tag and
    /// must declare its own ResultType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class ResultTypeAttribute : Attribute
    {
        /// <summary>
        /// Read-only and set once in the constructor, so an attribute instance always reports the
        /// type it was declared with.
        /// </summary>
        private readonly Type type;
        public ResultTypeAttribute(Type type)
        {
            this.type = type;
        }

        public Type Type
        {
            get { return type; }
        }
    }
}
