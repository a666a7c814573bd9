using System.Windows.Forms;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    /// <summary>
    /// A directory of the CVD's manifest, shown closed until it is expanded.
    /// </summary>
    public class FolderTreeNode : TreeNode
    {
        private const int FolderImage = 1;

        public FolderTreeNode(ManifestNode entry) : base(entry.Name)
        {
            ImageIndex = FolderImage;
            SelectedImageIndex = FolderImage;
        }
    }
}
