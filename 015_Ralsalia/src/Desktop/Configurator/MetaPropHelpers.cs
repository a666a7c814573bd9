/*
 * Lets a property grid show and edit a set of properties defined at runtime. MetaProp describes
 * one property: its name, type and attributes. BasicPropertyBag keeps a list of these descriptions
 * next to a dictionary of current values. Its TypeConverter turns each MetaProp into a
 * PropertyDescriptor that reads and writes the bag's indexer, so the list decides which properties
 * appear and the dictionary holds their values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ralsalia.Desktop.Configurator
{
    public class MetaProp
    {
        public MetaProp(string name, Type type, params Attribute[] attributes)
        {
            Name = name;
            Type = type;
            // The array is copied, so later changes to the caller's array do not affect this
            // property; a null array leaves Attributes null, while passing no arguments gives an
            // empty array.
            if (attributes != null)
            {
                Attributes = new Attribute[attributes.Length];
                attributes.CopyTo(Attributes, 0);
            }
        }

        public string Name { get; private set; }
        public Type Type { get; private set; }
        public Attribute[] Attributes { get; private set; }
    }

    [TypeConverter(typeof(BasicPropertyBagConverter))]
    class BasicPropertyBag
    {
        /// <summary>
        /// Defines which properties the converter exposes, in list order; it can contain names that
        /// have no entry in values.
        /// </summary>
        readonly List<MetaProp> properties = new List<MetaProp>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public List<MetaProp> Properties
        {
            get
            {
                return properties;
            }
        }

        /// <summary>
        /// A missing key reads as null, and assigning null removes the key, so "unset" and "null"
        /// are the same state; lookups use the default string comparer and are case-sensitive.
        /// </summary>
        public object this[string key]
        {
            get
            {
                object res;
                if (!values.TryGetValue(key, out res))
                {
                    return null;
                }
                return res;
            }
            set
            {
                if (value == null)
                {
                    values.Remove(key);
                    return;
                }
                values[key] = value;
            }
        }

        private class BasicPropertyBagConverter : ExpandableObjectConverter
        {
            public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
            {
                // Builds a new descriptor for each MetaProp on every call, so changes to
                // Properties show up the next time the grid asks.
                var properties = ((BasicPropertyBag)value).Properties.Select(prop => new PropertyBagDescriptor(prop.Name, prop.Type, prop.Attributes)).ToArray();
                return new PropertyDescriptorCollection(properties);
            }
        }

        private class PropertyBagDescriptor : PropertyDescriptor
        {
            private readonly Type type;

            public PropertyBagDescriptor(string name, Type type, Attribute[] attributes)
                : base(name, attributes)
            {
                this.type = type;
            }

            public override Type PropertyType
            {
                get { return type; }
            }

            public override object GetValue(object component)
            {
                return ((BasicPropertyBag)component)[Name];
            }

            public override void SetValue(object component, object value)
            {
                ((BasicPropertyBag)component)[Name] = value;
            }

            /// <summary>
            /// True only while a value is stored, so unset properties are not written out.
            /// </summary>
            public override bool ShouldSerializeValue(object component)
            {
                return GetValue(component) != null;
            }

            public override bool CanResetValue(object component)
            {
                return true;
            }

            /// <summary>
            /// Resetting stores null, which removes the key from the bag's dictionary through the
            /// indexer.
            /// </summary>
            public override void ResetValue(object component)
            {
                SetValue(component, null);
            }

            public override bool IsReadOnly
            {
                get { return false; }
            }

            public override Type ComponentType
            {
                get { return typeof(BasicPropertyBag); }
            }
        }
    }
}
