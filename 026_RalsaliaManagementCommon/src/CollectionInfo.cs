using System;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// A collection of CVDs as the console and the web parts show it. A static collection has no
    /// Filter and lists its members; a dynamic one holds the Filter that selects them, and its
    /// NumOfCVDs is -1. Two infos are equal when all their values are.
    /// </summary>
    [Serializable]
    public class CollectionInfo
    {
        public CollectionId CollectionId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public FilterExpression Filter { get; set; }

        public int NumOfCVDs { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as CollectionInfo;
            return other != null && Equals(other.CollectionId, CollectionId) && other.Name == Name
                   && other.Description == Description && Equals(other.Filter, Filter) && other.NumOfCVDs == NumOfCVDs;
        }

        public override int GetHashCode()
        {
            return CollectionId != null ? CollectionId.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return string.Format("[id={0},name={1}]", CollectionId, Name);
        }
    }
}
