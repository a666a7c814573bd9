using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A CVD collection with the number of CVDs its filter selects and the number of assignments
    /// made to it, as the collections view reads them.
    /// </summary>
    public class CollectionWithCount
    {
        private int id;
        private string name;
        private string description;
        private string filter;
        private long cvdCount;
        private long assignmentCount;

        public virtual CollectionId CollectionId
        {
            get { return new CollectionId(id); }
            set { id = value.Id; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// The collection's CVD selection filter, serialized.
        /// </summary>
        public virtual string Filter
        {
            get { return filter; }
            set { filter = value; }
        }

        public virtual long CvdCount
        {
            get { return cvdCount; }
            set { cvdCount = value; }
        }

        public virtual long AssignmentCount
        {
            get { return assignmentCount; }
            set { assignmentCount = value; }
        }
    }
}
