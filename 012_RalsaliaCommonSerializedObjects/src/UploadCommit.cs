using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// Container class that provides controlled access to all elements that are part of
	/// a desktop commit. Underlyingly, elements are serialized into a string-based representation,
	/// which enables adding of new parameters in a backwards-compatible fashion.
	/// </summary>
	public class UploadCommit
	{
		// serialization keys
		private const string KeyActualBaseImage = "KeyActualBaseImage";
		/// <summary>
		/// These key strings are stored inside SerializedData, so renaming one leaves that field
		/// unreadable in existing records.
		/// </summary>
		private const string KeyActualLayers = "KeyActualLayers";
		private const string KeyDesktopCommit = "KeyDesktopCommit";

		/// <summary>
		/// Set to the time when drivers have been uploaded.
		/// </summary>
		private const string KeyEnforceTimestamp = "KeyEnforceTimestamp";

        /// <summary>
        /// Set to the time when drivers have been uploaded successfully.
        /// </summary>
        private const string KeyActualDrivers = "KeyActualDrivers";

		/// <summary>
		/// Must be assigned before any encode or decode runs: the argument constructor, every
		/// setter, and the first getter on a loaded instance all go through it.
		/// </summary>
		public static ISimpleSerializer SimpleSerializer { get; set; }

		private long id;
		private string serializedData;

        /// <remarks>
        /// Denotes whether this object has been deserialized from the serialized
        /// representation held as a string (i.e, if the data members reflect serializedData).
        /// </remarks>
        private bool deserialized;
		
		private ImageIdentifier actualBaseImage;
		private IList<ImageIdentifier> actualLayers;
		private bool desktopCommit;
		private DateTime? enforceTimestamp;
		private DateTime? actualDriversTime;

		public virtual long ID
		{
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// Contains the serialized representation of the document.
		/// </summary>
		/// <remarks>
		/// NOTE: the setter public mutators do -not- change this property directly, as the <code>deserialized</code>
		/// flag needs to be checked/changed. The setter is provided only because ORM-frameworks rely on it.
		/// </remarks>
		public virtual string SerializedData
		{
			get { return serializedData; }
			set { serializedData = value; }
		}

		/// <summary>
		/// Leaves deserialized false, so the first accessor decodes whatever SerializedData has
		/// been set.
		/// </summary>
		public UploadCommit()
		{
		}

		public UploadCommit(ImageIdentifier actualBaseImage, IList<ImageIdentifier> actualLayers, DateTime? enforceTimestamp, bool desktopCommit)
		{
			this.actualBaseImage = actualBaseImage;
			this.actualLayers = actualLayers;
			// DateTime.MinValue is treated as "no timestamp" and stored as null.
			this.enforceTimestamp = enforceTimestamp == DateTime.MinValue ? null : enforceTimestamp;
			this.desktopCommit = desktopCommit;
			// Encode at once so SerializedData is valid even if no setter is ever called. The flag
			// is set afterwards because the fields already match the encoded string.
			this.serializedData = Serialize();
			this.deserialized = true;
		}

		public virtual ImageIdentifier GetActualBaseImage()
		{
			EnsureDeserialized();
			return actualBaseImage;
		}

		public virtual void SetActualBaseImage(ImageIdentifier bi)
		{
			// Decode first: Serialize writes every field, so skipping this would overwrite stored
			// values with defaults for fields not yet loaded. The other setters rely on the same
			// step.
			EnsureDeserialized();
			this.actualBaseImage = bi;
			this.SerializedData = Serialize();
		}

		public virtual IList<ImageIdentifier> GetActualLayers()
		{
			EnsureDeserialized();
			return actualLayers;
		}

		public virtual void SetActualLayers(IList<ImageIdentifier> layers)
		{
			EnsureDeserialized();
			this.actualLayers = layers;
			this.SerializedData = Serialize();
		}

		public virtual bool IsDesktopCommit()
		{
			EnsureDeserialized();
			return desktopCommit;
		}

	    public virtual DateTime? GetEnforceTimestamp()
	    {
	        EnsureDeserialized();
	        return enforceTimestamp;
	    }

	    public virtual void SetEnforceTimestamp(DateTime? time)
	    {
            EnsureDeserialized();
            enforceTimestamp = time == DateTime.MinValue ? null : time;
			this.SerializedData = Serialize();
		}

		public virtual DateTime? GetActualDrivers()
		{
			EnsureDeserialized();
			return actualDriversTime;
		}

		public virtual void SetActualDrivers(DateTime? time)
		{
			EnsureDeserialized();
			actualDriversTime = (time == DateTime.MinValue) ? null : time;
			this.SerializedData = Serialize();
		}

		/// <summary>
		/// Returns the serialized representation of the object. Shortcut for serializing
		/// the generic representation.
		/// </summary>
		/// <returns>The serialized representation</returns>
		private string Serialize()
		{
			IDictionary<string, Object> rep = new Dictionary<string, Object> 
			{
				{KeyActualBaseImage, actualBaseImage},
				{KeyActualLayers, actualLayers == null ? null : SimpleSerializer.SerializeToString(actualLayers)},
				{KeyEnforceTimestamp, enforceTimestamp},
				{KeyDesktopCommit, desktopCommit},
				{KeyActualDrivers, actualDriversTime},
			};
			return SimpleSerializer.EncodeParameters(rep);
		}

		/// <summary>
		/// Deserializes the serialized representation (if necessary) and updates all relevant data members.
		/// </summary>
		private void EnsureDeserialized()
		{
			if (deserialized) return;
			IDictionary<string, string> rep = SimpleSerializer.DecodeParameters(SerializedData);
			// Base image, layers and the desktop-commit flag are read by direct index, so these
			// keys must be present. The timestamp keys below are optional, which accepts data
			// written without them.
			actualBaseImage = string.IsNullOrEmpty(rep[KeyActualBaseImage]) ? null : ImageIdentifier.Parse(rep[KeyActualBaseImage]);
			// A missing or empty layer list comes back as an empty array, never null.
			actualLayers = string.IsNullOrEmpty(rep[KeyActualLayers]) ? new ImageIdentifier[0] : SimpleSerializer.FromString(rep[KeyActualLayers]).Select((id) => { return ImageIdentifier.Parse(id); }).ToArray();
			desktopCommit = bool.Parse(rep[KeyDesktopCommit]);
			if (!rep.ContainsKey(KeyEnforceTimestamp) || string.IsNullOrEmpty(rep[KeyEnforceTimestamp]))
			{
				enforceTimestamp = null;
			}
			else
			{
				enforceTimestamp = DateTime.Parse(rep[KeyEnforceTimestamp]);
			}
			if (!rep.ContainsKey(KeyActualDrivers) || string.IsNullOrEmpty(rep[KeyActualDrivers]))
			{
				actualDriversTime = null;
			}
			else
			{
				actualDriversTime = DateTime.Parse(rep[KeyActualDrivers]);
			}
			// Set last, so if any parse throws, the flag stays false and the next access retries
			// the decode.
			deserialized = true;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("UploadCommit[");
			// Goes through the getters, so printing an instance also decodes it.
			sb.Append("bi=").Append(GetActualBaseImage());
			sb.Append(",layers=").Append(ToLayerList(GetActualLayers()));
			sb.Append(",enforce=").Append(GetEnforceTimestamp());
			sb.Append(",drivers=").Append(GetActualDrivers());
			sb.Append(",commit=").Append(IsDesktopCommit());
			sb.Append("]");
			return sb.ToString();
		}

		private static string ToLayerList(IList<ImageIdentifier> ids)
		{
			// A null list gives an empty string, and null entries give empty items, e.g. [a, null]
			// prints "a, ".
			if (ids == null) return string.Empty;
			List<String> l = new List<string>();
			foreach (ImageIdentifier imageIdentifier in ids)
			{
				l.Add(imageIdentifier != null ? imageIdentifier.ToString() : string.Empty);
			}
			return string.Join(", ", l.ToArray());
		}
	}
}
