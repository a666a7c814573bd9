/*
 * Holds one row of a module report: an item's id, name, type and OS, plus its old base image and
 * old layer, compared by value over all six properties. The full constructor builds the row from a
 * PvdId and always sets ItemType to "CVD". The parameterless constructor leaves every property
 * null, and Equals and GetHashCode accept nulls, so such rows still compare and hash.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.Module
{
    public class ModuleItem
    {
        #region ctors
        public ModuleItem() {}

        /// <summary>
        /// The parameter OS has the same name as the property, so the assignment needs this.OS; Id
        /// is the PvdId's string form.
        /// </summary>
        public ModuleItem(PvdId pvdId, string pvdName, BaseImage oldBaseImage, BaseImage oldLayer, string OS)
        {
            Id = pvdId.ToString();
            ItemName = pvdName;
            OldBaseImage = oldBaseImage;
            OldLayer = oldLayer;
            this.OS = OS;
            ItemType = "CVD";
        }
        #endregion

        /// <summary>
        /// Uses static object.Equals on each property, so two null values count as equal and
        /// BaseImage values compare through their own Equals.
        /// </summary>
        private bool Equals(ModuleItem obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj.Id, Id) && Equals(obj.ItemName, ItemName) && Equals(obj.OldBaseImage, OldBaseImage) && Equals(obj.OldLayer, OldLayer) && Equals(obj.ItemType, ItemType) && Equals(obj.OS, OS);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type match is required, so an instance of a derived class never equals a
            // ModuleItem, even with the same values.
            if (obj.GetType() != typeof(ModuleItem))
            {
                return false;
            }
            return Equals((ModuleItem)obj);
        }

        /// <summary>
        /// Combines the same six properties as Equals, in the same order, by multiplying by 397 and
        /// XOR-ing. A null property leaves the result unchanged instead of mixing in zero, and
        /// unchecked lets the multiplication wrap on overflow. For example, with Id null the hash
        /// starts at 0 and then takes ItemName's hash directly.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = Id != null ? Id.GetHashCode() : 0;
                result = ItemName != null ? (result*397) ^ ItemName.GetHashCode() : result;
                result = OldBaseImage != null ? (result*397) ^ OldBaseImage.GetHashCode() : result;
                result = OldLayer != null ? (result*397) ^ OldLayer.GetHashCode() : result;
                result = ItemType != null ? (result * 397) ^ ItemType.GetHashCode() : result;
                result = OS != null ? (result * 397) ^ OS.GetHashCode() : result;
                return result;
            }
        }

        #region <<PUBLIC PROPS>>
        public string Id { get; set; }
        public string ItemName { get; set; }
        public BaseImage OldBaseImage { get; set; }
        public BaseImage OldLayer { get; set; }
        public string ItemType { get; set; }
        public string OS { get; set; }

        public override string ToString()
        {
            return string.Format("ModuleItem {0}, {1}, {2}, {3}, {4}, {5}", ItemType, Id, ItemName, OldBaseImage, OldLayer, OS);
        }
        #endregion <</PUBLIC PROPS>>
    }
}
