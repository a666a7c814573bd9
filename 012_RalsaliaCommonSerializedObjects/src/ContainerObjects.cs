namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// ContainerObjects simple data object holding the C1-4 meta information.
	/// </summary>
	public class ContainerObjects {
		/// <summary>
		/// Id takes part in Equals and GetHashCode, so an instance whose Id changes while it sits
		/// in a hashed collection can no longer be found there.
		/// </summary>
		private long id;

		/// <summary>
		///Gets or Sets ContainerId
		/// </summary>
		public virtual long Id {
			get { return id; }
			set { id = value; }
		}

		private string driversInfo;

		private string characteristics;

		/// <summary>
		/// Gets or sets DriversInfo
		/// </summary>
		public virtual string DriversInfo {
			get { return driversInfo; }
			set { driversInfo = value; }
		}

		/// <summary>
		/// Gets or Sets Characteristics
		/// </summary>
		public virtual string Characteristics {
			get { return characteristics; }
			set { characteristics = value; }
		}

		/// <summary>
		/// Compares with another <see cref="ContainerObjects"/>, object is considered equal if all properties are equal.
		/// </summary>
		/// <param name="other">Object to compare</param>
		/// <returns>True if objects are equal, otherwise false</returns>
		public virtual bool Equals(ContainerObjects other) {
			
				if (ReferenceEquals(null, other)) return false;
				if (ReferenceEquals(this, other)) return true;
				// Equality is by value over all three fields. The two strings are compared with
				// the static Equals, so two nulls count as equal.
				return other.id == id && Equals(other.driversInfo, driversInfo) && Equals(other.characteristics, characteristics);
			}
		
		/// <summary>
		/// Overrides the <see cref="Object.Equals(object)"/> method, object is considered equal if all properties are equal.
		/// </summary>
		/// <param name="obj">Object to compare</param>
		/// <returns>True if objects are equal, otherwise false</returns>
		public override bool Equals(object obj) {
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The exact type must match, so a subclass instance never equals a base instance. This
			// keeps Equals symmetric for derived types.
			if (obj.GetType() != typeof(ContainerObjects)) return false;
			return Equals((ContainerObjects) obj);
		}

		/// <summary>
		/// Overrides the <see cref="Object.GetHashCode()"/> method, hash code is calculated according to all properties values.
		/// </summary>
		/// <returns>hashcode of the object</returns>
		public override int GetHashCode() {
				// The hash uses the same three fields as Equals, so equal objects always hash
				// alike. A null string adds 0 to the hash.
				int result = id.GetHashCode();
				result = (result * 397) ^ (driversInfo != null ? driversInfo.GetHashCode() : 0);
				result = (result * 397) ^ (characteristics != null ? characteristics.GetHashCode() : 0);
				return result;
			}
		}

}
