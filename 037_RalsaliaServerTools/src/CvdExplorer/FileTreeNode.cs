using System.Windows.Forms;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    /// <summary>
    /// A file of the CVD's manifest.
    /// </summary>
    public class FileTreeNode : TreeNode
    {
        private const int FileImage = 0;

        public FileTreeNode(FileEntry entry) : base(entry.Name)
        {
            ImageIndex = FileImage;
            SelectedImageIndex = FileImage;
        }
    }
}
