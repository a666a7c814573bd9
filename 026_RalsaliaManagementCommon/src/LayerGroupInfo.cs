/*
 * Describes a named group of image layers for XML serialization and splits its Layers collection
 * on demand into one base layer and the app layers. Equality uses id, Name, Description and
 * Obsolete but never the layers. The hash leaves out the id, so groups that differ only in id
 * share a hash yet stay unequal.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;

namespace Ralsalia.Management.Common
{
	[Serializable()]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	[DebuggerStepThrough()]
	[DesignerCategory("code")]
	public class LayerGroupInfo
	{
		private int id;

		[XmlAttribute]
		public virtual LayerGroupId LayerGroupId
		{
			get
			{
				// The id is kept as a plain int; each read builds a new LayerGroupId around it,
				// and assigning null throws NullReferenceException.
				return new LayerGroupId(id);
			}
			set
			{
				id = value.Id;
			}
		}

		#region Name
		private string name;
		[XmlAttribute]
		public virtual string Name
		{
			get { return name; }
			set { name = value; }
		}
		#endregion
		#region Description
		private string description;
		[XmlAttribute]
		public virtual string Description
		{
			get { return description; }
			set { description = value; }
		}
		#endregion
		#region Obsolete
		private bool obsolete;
		[XmlAttribute]
		public virtual bool Obsolete
		{
			get { return obsolete; }
			set { obsolete = value; }
		}
		#endregion

		private ICollection<BaseImageInfo> layers;
		[XmlAttribute]
		public virtual ICollection<BaseImageInfo> Layers
		{
			get { return layers; }
			set { layers = value; }
		}

		[XmlAttribute]
		public virtual BaseImageInfo BaseLayer
		{
			get
			{
                // Returns the first layer of type Base, or null if there is none; throws if Layers
                // was never set.
                return layers.FirstOrDefault(x => x.LayerType == LayerType.Base);
			}
		}

		[XmlAttribute]
		public virtual ICollection<BaseImageInfo> AppLayers
		{
			get
			{
			    // Builds a new list on each read, so adding to the result does not change Layers.
			    return layers.Where(x => x.LayerType == LayerType.App).ToList();
			}
		}

	    #region Equality members
        public override bool Equals(object c1)
		{
            if (c1 == null)
                return false;

            // Uses as, so a subclass instance can compare equal, unlike the exact-type checks in
            // the other entity classes.
            LayerGroupInfo layer = c1 as LayerGroupInfo;

            if (layer == null)
                return false;

            return layer.id == id && layer.Name == Name && layer.Description == Description && layer.Obsolete == Obsolete;
		}

		public override int GetHashCode()
		{
			unchecked
			{
                int hash = Name != null ? Name.GetHashCode() : 0;
				// A null Description leaves the hash unchanged instead of mixing in a value; e.g.
				// Name null, Description null, Obsolete true gives (0*397)^1 = 1.
				hash = (Description != null ? ((hash*397) ^ Description.GetHashCode()) : hash);
				hash = (hash*397) ^ Obsolete.GetHashCode();
				return hash;
			}
		}
		#endregion
	}
}
