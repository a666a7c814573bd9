using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A driver profile: the driver library folders it includes and the serialized filter that
    /// decides which devices it applies to.
    /// </summary>
    public class Profile
    {
        private int id;
        private string name;
        private string description;
        private string filter;
        private ISet<Folder> folders = new HashSet<Folder>();

        public virtual ProfileId ProfileId
        {
            get { return new ProfileId(id); }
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
        /// The filter expression in its serialized form.
        /// </summary>
        public virtual string Filter
        {
            get { return filter; }
            set { filter = value; }
        }

        public virtual ISet<Folder> Folders
        {
            get { return folders; }
            set { folders = value; }
        }

        public override string ToString()
        {
            return string.Format("[profile-id={0},name={1}]", id, name);
        }
    }
}
