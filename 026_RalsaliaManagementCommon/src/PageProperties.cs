/*
 * Describes one page of a query: page index, page size, sort, filter and projections. The default
 * constructor gives page 1 with size 200 and no sort, filter or projections. Equals compares
 * index, size and sort with Equals, but compares Filter and Projections with ==. GetHashCode folds
 * all five values with the multiplier 37.
 */
using System;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [Serializable]
    public class PageProperties 
    {
        /// <summary>
        /// Both constructors overwrite these initial values.
        /// </summary>
        private int pageIndex = 1;
        private int pageSize = 0;
        private SortDescription sortDescription;

        public PageProperties()
        {
            SortDescription = null;
            Filter = null;
            pageIndex = 1;
            pageSize = 200;
        }

        /// <summary>
        /// Index and size are stored as given, with no range check.
        /// </summary>
        public PageProperties(SortDescription description, FilterExpression filters, int index, int size)
        {
            SortDescription = description;
            Filter = filters;

            pageIndex = index;
            pageSize = size;
        }
        
        public int PageIndex
        {
            get
            {
                return pageIndex;
            }
            set
            {
                pageIndex = value;
            }
        }

        public int PageSize
        {
            get
            {
                return pageSize;
            }
            set
            {
                pageSize = value;
            }
        }

        public SortDescription SortDescription
        {
            get { return sortDescription; }
            set { sortDescription = value; }
        }

        public ProjectionExpression Projections { get; set; }

        public FilterExpression Filter { get; set; }

        public bool Equals(PageProperties other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return pageIndex == other.PageIndex
                && pageSize == other.PageSize
                && Equals(sortDescription, other.SortDescription)
                && Filter == other.Filter
                && Projections == other.Projections;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps a derived type from ever being equal.
            if (obj.GetType() != typeof (PageProperties)) return false;
            return Equals((PageProperties) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: the default instance gives 17*37+1=630, then 630*37+200=23510, then
                // three multiplications by 37 with null parts adding 0, which yields 1190852030.
                int result = 17;
                result = result*37 + PageIndex.GetHashCode();
                result = result*37 + PageSize.GetHashCode();
                result = result*37 + (sortDescription != null ? sortDescription.GetHashCode() : 0);
                result = result*37 + (Filter != null ? Filter.GetHashCode() : 0);
                result = result*37 + (Projections != null ? Projections.GetHashCode() : 0);
                return result;
            }
        }

        public override string ToString()
        {
            return String.Format("SortDescription: [{0}], Filter: {1}, Projections: {2}, PageIndex: {3}, PageSize: {4}", 
                SortDescription, Filter, Projections, PageIndex, PageSize);
        }
    }
}
