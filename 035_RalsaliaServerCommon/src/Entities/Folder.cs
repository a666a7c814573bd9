using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A folder of the driver library. Folders form a tree through Parent (null for a top-level
    /// folder) and hold drivers through the Drivers set.
    /// </summary>
    public class Folder
    {
        private int id;
        private string name;
        private int? parent;
        private ISet<Driver> drivers;

        public virtual FolderId FolderId
        {
            get { return new FolderId(id); }
            set { id = value.Id; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual FolderId Parent
        {
            get { return parent == null ? null : new FolderId(parent.Value); }
            set { parent = value == null ? (int?) null : value.Id; }
        }

        public virtual ISet<Driver> Drivers
        {
            get { return drivers; }
            set { drivers = value; }
        }

        public override string ToString()
        {
            return string.Format("[folder-id={0},name={1},parent={2}]", id, name, parent);
        }
    }
}
