using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// A driver library folder: its id, name and parent folder (null for a top folder). Two infos
    /// are equal when id, name and parent are, so a renamed folder no longer equals the old one.
    /// </summary>
    [Serializable]
    public class FolderInfo
    {
        public FolderId FolderId { get; set; }

        public string Name { get; set; }

        public FolderId Parent { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as FolderInfo;
            return other != null && Equals(other.FolderId, FolderId) && other.Name == Name && Equals(other.Parent, Parent);
        }

        public override int GetHashCode()
        {
            return FolderId != null ? FolderId.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return string.Format("[id={0},name={1},parent={2}]", FolderId, Name, Parent);
        }
    }
}
