/*
 * Describes a layer group, its layers, and the name, id and version numbers of its base layer, all
 * as plain get/set properties.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System;
    using System.Collections.Generic;

    public class LayerGroupWithBaseLayer
    {
        int id;

        string name;
        string description;
        bool obsolete;
        /// <summary>
        /// Layers is not created here and stays null until a caller assigns a collection.
        /// </summary>
        ICollection<BaseImage> layers;
        string baselayerName;
        /// <summary>
        /// The base layer id and versions are nullable and stay null until set, unlike the group's
        /// own id, which defaults to 0.
        /// </summary>
        int? baselayerId;
        int? baselayerMajorVersion;
        int? baselayerMinorVersion;

        public virtual LayerGroupId LayerGroupId
        {
            // Builds a new LayerGroupId on every read, so results must be compared with Equals,
            // which matches on Id rather than by reference; the setter keeps only value.Id.
            get { return new LayerGroupId(this.id); }
            set { this.id = value.Id; }
        }

        public virtual string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public virtual bool Obsolete
        {
            get { return this.obsolete; }
            set { this.obsolete = value; }
        }

        public virtual ICollection<BaseImage> Layers
        {
            get { return this.layers; }
            set { this.layers = value; }
        }

        public virtual string BaseLayerName
        {
            get { return this.baselayerName; }
            set { this.baselayerName = value; }
        }

        public virtual int? BaseLayerId
        {
            get { return this.baselayerId; }
            set { this.baselayerId = value; }
        }

        public virtual int? BaseLayerMajorVersion
        {
            get { return this.baselayerMajorVersion; }
            set { this.baselayerMajorVersion = value; }
        }

        public virtual int? BaseLayerMinorVersion
        {
            get { return this.baselayerMinorVersion; }
            set { this.baselayerMinorVersion = value; }
        }        
    }
}
