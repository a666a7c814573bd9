/*
 * Base for editable columns. Each of the four constructors forwards its property, size and
 * visibility arguments to the matching base constructor and records the edited field's name, which
 * FieldName exposes unchanged. Subclasses decide per value whether editing is enabled, and may
 * override the empty NotifyChange hook.
 */
using System;
using Ralsalia.Common;

namespace Management.ClientCommon
{
    [Serializable]
    public abstract class EditableColumnInfo<T> : GenericColumnInfo<T>
    {
        private readonly string fieldName;

        protected EditableColumnInfo(ElementProperties property, string fieldName)
            : base(property)
        {
            this.fieldName = fieldName;
        }

        protected EditableColumnInfo(ElementProperties property, bool visible, string fieldName)
            : base(property, visible)
        {
            this.fieldName = fieldName;
        }

        protected EditableColumnInfo(ElementProperties property, int size, string fieldName)
            : base(property, size)
        {
            this.fieldName = fieldName;
        }

        protected EditableColumnInfo(ElementProperties property, int size, bool visible, string fieldName)
            : base(property, size, visible)
        {
            this.fieldName = fieldName;
        }

        public string FieldName
        {
            get { return fieldName; }
        }

        public abstract bool IsEnabled(Object value);

        public virtual void NotifyChange() { }
    }
}
