/*
 * Links a layer group to a base image, holding the composite key object, separate group and layer
 * ids, and the image itself.
 */
namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Represents relation between layer group and base image
    /// </summary>
    public class LayerGroupBaseImageRelation
    {
        private BaseImage layer;
        private int layer_id;
        private int group_id;
        /// <summary>
        /// Set independently of GroupId and LayerId; nothing in this class copies values between
        /// the key and those two fields.
        /// </summary>
        private LayerGroupBIIdentifier layerGroupBIIdentifier;

        public virtual LayerGroupBIIdentifier LayerGroupBIIdentifier
        {
            get
            {
                return this.layerGroupBIIdentifier;
            }

            set
            {
                this.layerGroupBIIdentifier = value;
            }
        }

        public virtual int GroupId
        {
            get { return this.group_id; }
            set { this.group_id = value; }
        }

        public virtual int LayerId
        {
            get { return this.layer_id; }
            set { this.layer_id = value; }
        }

        public virtual BaseImage Layer
        {
            get { return this.layer; }
            set { this.layer = value; }
        }

        public override string ToString()
        {
            // Relies on the ToString of the key and of the BaseImage, and a null for either prints
            // as empty text.
            return string.Format("[Id='{0}', Layer='{1}'", this.LayerGroupBIIdentifier, this.Layer);
        }
    }
}
