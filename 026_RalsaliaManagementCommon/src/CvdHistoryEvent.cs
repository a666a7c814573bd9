using System;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Read-only history record: every field is private with no setter or constructor, so values
    /// arrive only through whatever populates the fields directly; the id field has no public
    /// getter at all.
    /// </summary>
    public class CvdHistoryEvent
    {
        /// <summary>
        /// The old event Id (a running number)
        /// </summary>
        private long id;
        /// <summary>
        /// The Id of the element to which this event refers
        /// </summary>
        private long elementId = default(long);
        private short type;
        private string description;
        private DateTime time = default(DateTime);
        private string parameters;

		public virtual long ElementId { get { return elementId; } }

        /// <summary>
        /// The raw short is cast without a range check, so an unknown stored value yields an
        /// undefined CvdHistoryEventType rather than an error.
        /// </summary>
        public virtual CvdHistoryEventType Type { get { return (CvdHistoryEventType)type; } }
        public virtual string Description { get { return description; } }
        public virtual DateTime Time { get { return time; } }
        public virtual string Parameters { get { return parameters; } }
	}
}
