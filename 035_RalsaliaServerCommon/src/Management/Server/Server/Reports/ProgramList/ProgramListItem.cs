using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList
{
    /// <summary>
    /// A CVD, device or base image that a program list report names. Two items are equal when they
    /// have the same type and id.
    /// </summary>
    public class ProgramListItem : IProgramListItem
    {
        private readonly string id;
        private readonly string name;
        private readonly string itemType;

        public ProgramListItem(PvdId pvdId, string pvdName)
            : this(pvdId.ToString(), pvdName, "CVD")
        {
        }

        public ProgramListItem(ContainerId containerId, string machineName)
            : this(containerId.ToString(), machineName, "Device")
        {
        }

        public ProgramListItem(ImageIdentifier imageIdentifier, string imageName)
            : this(imageIdentifier.ToStringNoGuid(), imageName, "Base Image")
        {
        }

        private ProgramListItem(string id, string name, string itemType)
        {
            this.id = id;
            this.name = name;
            this.itemType = itemType;
        }

        public string Name()
        {
            return name;
        }

        public string Id()
        {
            return id;
        }

        public string ItemType()
        {
            return itemType;
        }

        public string IdWithType()
        {
            return itemType + " " + id;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ProgramListItem;
            return other != null && other.id == id && other.itemType == itemType;
        }

        public override int GetHashCode()
        {
            return IdWithType().GetHashCode();
        }
    }
}
