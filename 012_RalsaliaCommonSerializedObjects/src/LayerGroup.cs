using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Layer Group Model - group of layers that a user receives
    /// </summary>
    public class LayerGroup
    {
        /// <summary>
        /// Layer group id
        /// </summary>
        private int id;
        /// <summary>
        /// A new LayerGroupId is built on every read, so changing the returned object does not
        /// change this group. Setting a null value throws.
        /// </summary>
        public virtual LayerGroupId LayerGroupId { get { return new LayerGroupId(id); } set { this.id = value.Id; } }

        /// <summary>
        /// Group description
        /// </summary>
        private string description;
        public virtual string Description {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Layer group name
        /// </summary>
        private string name;
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Is a layer group considered as obsolete 
        /// </summary>
        private bool obsolete;
        public virtual bool Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        /// <summary>
        /// Collection of layers that belong to the group 
        /// </summary>
        private ICollection<BaseImage> layers;
        public virtual ICollection<BaseImage> Layers {
            get {
                return layers;
            }
            set {
                layers = value;
            }
        }

        /// <summary>
        /// Returns the base layer of the current Layer Group
        /// </summary>
        public virtual BaseImage BaseLayer {
            // Throws if layers is null or holds no base layer; a group is expected to have exactly
            // one, and only the first is returned.
            get { return layers.First(x => x.LayerType == LayerType.Base); }
        }

        /// <summary>
        /// Returns the app layers of the current Layer Group
        /// </summary>
        public virtual ICollection<BaseImage> AppLayers {
            // Returns a new list on each call, so adding to it does not add layers to the group.
            // Throws if layers is null.
            get { return layers.Where(x => x.LayerType == LayerType.App).ToList(); }
        }

        public override bool Equals(object c1) {
            if (c1 == null) {
                return false;
            }

            LayerGroup lg1 = c1 as LayerGroup;

            if (lg1 == null)
                return false;

            // Layers are not compared, so two groups that differ only in their layers are equal.
            return lg1.id == this.id && lg1.Name == this.Name && lg1.Description == this.Description && lg1.Obsolete == this.Obsolete;

        }



        /// <summary>
        /// Leaves out id although Equals uses it; this stays consistent, because equal groups still
        /// hash alike, but groups that differ only by id collide.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int hash = Name != null ? Name.GetHashCode() : 0;
                hash = Description != null ? hash * 397 ^ Description.GetHashCode() : hash;
                hash = hash * 397 ^ Obsolete.GetHashCode();
                return hash;
            }
        }
    }
}
