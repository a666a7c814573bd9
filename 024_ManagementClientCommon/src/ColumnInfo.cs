/*
 * Describes one column of a list view: its header text, icon, width, visibility, and which element
 * properties it sorts, filters and quick-searches by. Subclasses produce each cell's text through
 * WrapCalculatePresentedString. CalculatePresentedString turns a null result or the "*Missing
 * Field" marker into an empty string, and AreEqual compares two items by that cleaned text.
 * GenericColumnInfo<T> casts each item to T before passing it to its own typed formatter.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.Resources;

namespace Management.ClientCommon
{
    [Serializable]
    public abstract class ColumnInfo
    {
        protected ColumnInfo(ElementProperties property) : this(property, true)
        {
        }

        protected ColumnInfo(ElementProperties property, bool visible) : this(property, -1, visible)
        {
        }

        protected ColumnInfo(ElementProperties property, int size) : this(property, size, true)
        {
        }

        protected ColumnInfo(ElementProperties property, int size, bool visible)
        {
            Visible = visible;
            SortProperty = property;
            // The header text is taken from the sort property once, at construction. Later code
            // can still overwrite it through the public setter.
            DisplayName = CompositeElementPropertiesStringEnum.ToString(SortProperty);
            Size = size;
            Sortable = true;
        }

        public string DisplayName { get; set; }
        public string DisplayIcon { get; set; }
        public int Size { get; set; }
        public bool Visible { get; set; }

        public bool Sortable { get; protected set; }
        public virtual bool Filterable
        {
            get { return true; }
        }

        /// <summary>
        /// Items count as equal when their shown text matches. For example, an item whose text is
        /// null equals one whose text is "*Missing Field", since both become "".
        /// </summary>
        public bool AreEqual(object t1, object t2)  
        {
            return CalculatePresentedString(t1) == CalculatePresentedString(t2);
        }

        public string CalculatePresentedString(object item)
        {
            string str;
            str = WrapCalculatePresentedString(item);
            if ((str == null) || StringUtils.Equals(str, "*Missing Field"))
            {
                str = "";
            }
            return str;
        }

        public ElementProperties SortProperty { get; private set; }
        public virtual ElementProperties[] FilterProperties
        {
            // By default a column filters only on its sort property. Each read returns a new
            // array.
            get { return new[] { SortProperty }; }
        }
        public virtual ElementProperties[] QuickSearchProperties
        {
            // Quick search falls back to the filter properties unless a subclass overrides it.
            get { return FilterProperties; }
        }

        public virtual object CalculatePresentedIcon(object item)
        {
            return null;
        }

        protected abstract string WrapCalculatePresentedString(object item);
        public abstract ColumnInfo Clone();
        public abstract void Refresh();
        public virtual ColumnType ColumnType
        {
            get
            {
                return ColumnType.Text;
            }
        }
        
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(ColumnInfo));
    }

    [Serializable]
    public abstract class GenericColumnInfo<T> : ColumnInfo
    {
        protected GenericColumnInfo(ElementProperties property) : base(property)
        { 
        }

        protected GenericColumnInfo(ElementProperties property, bool visible) : base(property, visible)
        {
        }

        protected GenericColumnInfo(ElementProperties property, int size, bool visible) : base(property, size, visible)
        {
        }

        protected GenericColumnInfo(ElementProperties property, int size) : base (property, size)
        {
        }

        protected override string WrapCalculatePresentedString(object item)
        {
            // The cast throws if the item is not a T.
            return InnerCalculatePresentedString((T)item);
        }

        protected abstract string InnerCalculatePresentedString(T item);

        /// <summary>
        /// Typed columns have nothing to refresh unless they override this.
        /// </summary>
        public override void Refresh()
        {}
    }
}
