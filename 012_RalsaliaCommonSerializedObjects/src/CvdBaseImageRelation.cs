namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    ///     Represents a single PVD-Layer pair. 
    /// </summary>
    public class CvdBaseImageRelation
    {
        /// <summary>
        /// The virtual members and plain fields let a proxy-based mapper override the accessors.
        /// </summary>
        private long id;
        private long cvd_id;
        private int layer_id;
        /// <summary>
        /// Layer and LayerId are set independently, and nothing in this class keeps them in step.
        /// </summary>
        private BaseImage layer;
        private LayerStatus layerStatus;

        /// <summary>
        /// The relation identification number
        /// </summary>
        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// The PVD's id number of this pair.
        /// </summary>
        public virtual long CvdId
        {
            get { return cvd_id; }
            set { cvd_id = value; }
        }

        /// <summary>
        /// the Layer's id number of this pair.
        /// </summary>
        public virtual int LayerId
        {
            get { return layer_id; }
            set { layer_id = value; }
        }

        /// <summary>
        /// Gets or Sets the Layer object.
        /// </summary>
        public virtual BaseImage Layer
        {
            get { return layer; }
            set { layer = value; }
        }

        /// <summary>
        /// The status of current PVD-Layer pair.
        /// </summary>
        public virtual LayerStatus LayerStatus
        {
            get { return layerStatus; }
            set { layerStatus = value; }
        }

        /// <summary>
        /// The pair string representation
        /// </summary>
        /// <returns>pair to string</returns>
        public override string ToString()
        {
            // Layer is formatted through its own ToString, and a null Layer prints as empty.
            return
                string.Format("[Id={0}, CvdId={1}, LayerId={2}, Layer='{3}', LayerStatus={4}",
                    Id,
                    CvdId,
                    LayerId,
                    Layer,
                    LayerStatus);
        }
    }
}
